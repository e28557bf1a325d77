/*
 * Four telemetry channels: Speed, Throttle, Brake and Steer.
 */
namespace PaceMateApp.Models;

public enum TelemetryType { Speed, Throttle, Brake, Steer }
