/*
 * Declares a read-write floating-point UI scale factor for implementers.
 */
using System.Windows.Forms;

internal interface IScaled
{
    float UiScale { get; set; }
}
