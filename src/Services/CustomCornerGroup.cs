/*
 * Holds a track's self-set corner ranges as serializable data, tied to a track id and length, with
 * a deep copy so that editing a clone's groups leaves the original unchanged.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PaceMateApp.Services
{
	/// <summary>
	/// Selbstgesetzte Kurven einer Strecke.
	/// </summary>
	public sealed class CustomCornerSet
	{
		public int TrackId { get; set; }

		public float TrackLengthMeters { get; set; }

		public List<CustomCornerGroup> Groups { get; set; } = new List<CustomCornerGroup>();

		[JsonIgnore]
		public bool IstLeer => Groups == null || Groups.Count == 0;

		public CustomCornerSet Clone()
		{
			// A null Groups list becomes an empty list, so a clone never carries null groups.
			return new CustomCornerSet
			{
				TrackId = TrackId,
				TrackLengthMeters = TrackLengthMeters,
				Groups = Groups == null
					? new List<CustomCornerGroup>()
					: Groups.ConvertAll(g => new CustomCornerGroup
					{
						StartPct = g.StartPct,
						EndPct = g.EndPct
					})
			};
		}
	}

	public sealed class CustomCornerGroup
	{
		public float StartPct { get; set; }

		public float EndPct { get; set; }
	}
}
