/*
 * Pairs a display caption with a one-character state code.
 */
namespace MitaVio.Core;
public sealed record HistoricalOption(string Caption,char State);
