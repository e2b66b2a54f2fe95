/*
 * Callback type that receives one IdentifyPhaseProgress update per call.
 */
namespace RensaVel.Server;

public delegate void IdentifyProgressReporter(IdentifyPhaseProgress update);
