/*
 * Immutable result that pairs a success flag with a message.
 */
namespace FenriTra.App.Services;

public sealed record ContactSubmitResult(bool Success, string Message);
