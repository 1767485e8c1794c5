/*
 * Resizes a bitmap with OpenCV to the requested size, then rotates and flips it, returning the
 * result as a new bitmap.
 */
using System.Drawing;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace Extensions;

public static class BitmapExtension
{
    public static Bitmap GetRotatedBitmap(this Bitmap bitmap, int videoWidth = 380, int videoHeight = 324)
    {
        using ResourcesTracker tracker = new ResourcesTracker();
        // The source Mat is tracked too, so it is released with the others.
        var sourceMat = tracker.T(BitmapConverter.ToMat(bitmap));
        var processMat = tracker.NewMat();
        Cv2.Resize(sourceMat, processMat, new OpenCvSharp.Size(videoWidth, videoHeight), 0, 0, InterpolationFlags.Linear);
        
        Cv2.Rotate(processMat, processMat, RotateFlags.Rotate180);
        
        // After the 180-degree rotation, this vertical flip leaves a net left-right mirror of the
        // resized image.
        Cv2.Flip(processMat, processMat, FlipMode.X);
        return processMat.ToBitmap();
    }
}
