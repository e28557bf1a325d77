/*
 * Tests FuelModel only through Update samples. FahreRunde feeds one lap with fuel burned evenly,
 * and Abschluss sends one sample on the next lap number to close it. The tests then check the
 * profiles and Predict. Tank and clock are passed by ref, so each lap carries on from where the
 * last one stopped.
 */
using PaceMateApp.Models;
using PaceMateApp.Services;
using Xunit;

namespace PaceMateApp.Tests;

public class FuelModelTests
{
    /// <summary>
    /// One lap is 100 samples of one second each, with LapDistPct running from 0 to 0.99.
    /// </summary>
    private const int Schritte = 100;

    /// <summary>
    /// Drives one lap of 100 one-second samples that burn <paramref name="liter"/> evenly; the
    /// sim's use figure is in its own unit (here twice the true rate), which the model calibrates.
    /// </summary>
    private static void FahreRunde(FuelModel model, int lap, float liter, ref float tank, ref double zeit, bool box = false, int ab = 0)
    {
        for (int i = ab; i < Schritte; i++)
        {
            model.Update(new FuelSample
            {
                SessionTime = zeit,
                LapDistPct = i / (float)Schritte,
                Lap = lap,
                FuelLevel = tank,
                FuelUsePerHour = 2f * liter / Schritte,
                OnPitRoad = box && i < 10,
            });
            // Each step drops the tank by liter/100, so a whole lap burns exactly liter.
            tank -= liter / Schritte;
            zeit += 1.0;
        }
    }

    /// <summary>
    /// LapDistPct and FuelUsePerHour stay at their default of 0 here.
    /// </summary>
    private static void Abschluss(FuelModel model, int lap, float tank, double zeit) =>
        model.Update(new FuelSample { SessionTime = zeit, Lap = lap, FuelLevel = tank });

    [Fact]
    public void VorhersageUeberEinigeRundenFolgtDemProfil()
    {
        var model = new FuelModel();
        float tank = 40f; double zeit = 0;
        // Lap 1 burns 2 l and lap 2 burns 3 l, so last is 3, average is (2+3)/2 = 2.5, max is 3,
        // and target is the 4 passed in.
        FahreRunde(model, 1, 2.0f, ref tank, ref zeit);
        FahreRunde(model, 2, 3.0f, ref tank, ref zeit);
        Abschluss(model, 3, tank, zeit);

        Assert.Equal(3.0f, model.LastLapProfile!.TotalLiters, 3);
        Assert.Equal(2.5f, model.BuildAverage5Profile()!.TotalLiters, 3);
        Assert.Equal(3.0f, model.BuildMaxProfile()!.TotalLiters, 3);
        Assert.Equal(4.0f, model.BuildTargetProfile(4.0f)!.TotalLiters, 3);

        // Half of lap 3 at 2 l/lap pace against the last lap's 3 l: 1 l so far + 1.5 l to come.
        for (int i = 0; i <= Schritte / 2; i++)
        {
            model.Update(new FuelSample { SessionTime = zeit, LapDistPct = i / (float)Schritte, Lap = 3, FuelLevel = tank, FuelUsePerHour = 2f * 2.0f / Schritte });
            tank -= 2.0f / Schritte; zeit += 1.0;
        }
        var p = model.Predict(FuelReferenceMode.LastLap, null, tank);
        Assert.True(p.HasReference && p.IsCalibrated);
        Assert.Equal(2.5f, p.PredictedLitersPerLap, 1);
        Assert.Equal(-0.5f, p.DeltaLiters, 1);
        Assert.True(p.DeltaLaps > 0f);

        // A target of 0 gives no reference.
        Assert.False(model.Predict(FuelReferenceMode.Target, 0f, tank).HasReference);
    }

    [Fact]
    public void BoxenrundeNachtankenUndAngefangeneRundeGebenKeinProfil()
    {
        var model = new FuelModel();
        float tank = 40f; double zeit = 0;
        // The first 10 samples are on pit road.
        FahreRunde(model, 1, 2.0f, ref tank, ref zeit, box: true);
        Abschluss(model, 2, tank, zeit);
        Assert.Null(model.LastLapProfile);

        FahreRunde(model, 2, 2.0f, ref tank, ref zeit);
        // The level rises by 20 l at the line.
        Abschluss(model, 3, tank + 20f, zeit); // refuelled across the line
        Assert.Null(model.LastLapProfile);

        // Started halfway round the lap: that half lap is no lap.
        var spaet = new FuelModel();
        // The lap starts at LapDistPct 0.5.
        FahreRunde(spaet, 1, 2.0f, ref tank, ref zeit, ab: Schritte / 2);
        Abschluss(spaet, 2, tank, zeit);
        Assert.Null(spaet.LastLapProfile);
    }

    [Fact]
    public void ResetVergisstAlleRunden()
    {
        var model = new FuelModel();
        float tank = 40f; double zeit = 0;
        FahreRunde(model, 1, 2.0f, ref tank, ref zeit);
        Abschluss(model, 2, tank, zeit);
        Assert.NotNull(model.LastLapProfile);

        model.Reset();
        Assert.False(model.HasData);
        Assert.False(model.Predict(FuelReferenceMode.Average5, null, tank).HasReference);
    }
}
