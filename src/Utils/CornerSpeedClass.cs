/*
 * Three corner speed classes: Slow, Medium and Fast.
 */
namespace PaceMateApp.Utils;

public enum CornerSpeedClass { Slow, Medium, Fast }
