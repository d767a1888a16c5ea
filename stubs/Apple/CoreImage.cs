/*
 * Stands in for Apple's CoreImage orientation values (CoreImage namespace): the EXIF orientation
 * tag's 1–8 as ImageIO reports it.
 */
namespace CoreImage;

public enum CIImageOrientation
{
    TopLeft = 1,
    TopRight = 2,
    BottomRight = 3,
    BottomLeft = 4,
    LeftTop = 5,
    RightTop = 6,
    RightBottom = 7,
    LeftBottom = 8,
}
