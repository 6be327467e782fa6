/*
 * Declares the media categories Raw, Jpeg, Image and Video as one enum.
 */
namespace ImportMediaPro.Models
{
    public enum MediaKind { Raw, Jpeg, Image, Video }
}
