/*
 * Three reference choices for fuel comparison: LastLap, Average5 and Target.
 */
namespace PaceMateApp.Models;

public enum FuelReferenceMode { LastLap, Average5, Target }
