namespace Lab.Desktop.Application.Services.Communication;

// The station's root of trust as an operator reads it off the desk: which public
// file to hand to a charge point or a gateway, until when the certificate in it
// stays valid, and whether this run replaced it rather than reading one that was
// already there.
public sealed record StationRootReport(string PublicFile, DateTime ValidUntil, bool ReplacedThisRun);
