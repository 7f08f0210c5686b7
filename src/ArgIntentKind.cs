/*
 * Three intents an argument may request: dashboard, file open, license activation.
 */
namespace DalvaLin.Desktop;

public enum ArgIntentKind { RaiseDashboard, OpenFile, ActivateLicense }
