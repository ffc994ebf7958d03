/*
 * Lists the three states a session can be in; tray commands check them.
 */
namespace Mesai.Services;

public enum SessionState { Idle, Working, OnBreak }
