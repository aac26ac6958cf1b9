/*
 * Lists the three outcomes a gesture can have: none, tap or hold.
 */
namespace PortableTerminal;

internal enum GestureResult { None, Tap, Hold }
