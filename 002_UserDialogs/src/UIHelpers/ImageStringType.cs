/*
 * Lists four ways an image string can be supplied.
 */
using System.Windows;

namespace UIHelpers
{
    public enum ImageStringType
    {
        Embedded,
        FullPathToIcon,
        FullPathToAssociatedIcon,
        Base64Encoded
    }
}
