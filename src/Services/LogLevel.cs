/*
 * Log severities in ascending order, from Debug through Error.
 */
namespace PaceMateApp.Services;

public enum LogLevel { Debug, Info, Warn, Error }
