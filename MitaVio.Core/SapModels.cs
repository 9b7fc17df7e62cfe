/*
 * Positional records for an SAP identity, a session's transaction and busy or dialog state, a
 * notification, and a save receipt.
 */
namespace MitaVio.Core;
public sealed record SapIdentity(string Id,string System,string Client,string User);
public sealed record SapSessionState(SapIdentity Identity,string Transaction,string Program,bool Busy,bool HasDialog);
public sealed record SapNotification(string Number,DateTime Created,string Text);
public sealed record SapSaveReceipt(string Number,string Text,string Fingerprint,DateTime SavedAt);
