/*
 * Defines three video commands with fixed values: toggle, backward and forward.
 */
using System.Windows.Forms;

internal enum VideoCommand
{
    Toggle = 0,
    Backward = 1,
    Forward = 2
}
