/*
 * Declares the two shift kinds, PixelShift and FocusShift, as one enum.
 */
namespace ImportMediaPro.Services
{
    public enum ShiftKind { PixelShift, FocusShift }
}
