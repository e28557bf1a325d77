/*
 * Three outcomes of an API call: Ok, Rejected and Unreachable.
 */
namespace PaceMateApp.Services;

public enum ApiOutcome { Ok, Rejected, Unreachable }
