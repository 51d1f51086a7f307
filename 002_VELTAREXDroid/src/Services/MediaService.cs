/*
 * Decodes an image file, scales it so that its longer side matches the given bound while keeping
 * the aspect ratio, and returns it as JPEG bytes at quality 92. Both bitmaps are recycled
 * afterwards, and any failure yields an empty array.
 */
using System;
using System.IO;
using Android.Graphics;
using VELTAREX.Services;

namespace VELTAREX.Droid.Services
{
    public class MediaService : IMediaService
    {
        [Obsolete]
        public byte[] ResizeImage(string imagePath, float width, float height)
        {
            try
            {
                var options = new BitmapFactory.Options { InPurgeable = true };
                var originalImage = BitmapFactory.DecodeFile(imagePath, options);
                return CreateImage(originalImage, width, height);
            }
            catch (Exception)
            {
                // An empty array rather than null marks failure, so callers check the length.
                return new byte[0];
            }
        }

        private byte[] CreateImage(Bitmap bitmap, float width, float height)
        {
            float scaledHeight = 0;
            float scaledWidth = 0;
            var bitmapHeight = bitmap.Height;
            var bitmapWidth = bitmap.Width;
            // A square image takes the width branch. For example, 4000x3000 with width 800 gives a
            // ratio of 5 and 800x600, while 3000x4000 with height 600 gives a ratio of about 6.67
            // and 450x600.
            if (bitmapHeight > bitmapWidth)
            {
                scaledHeight = height;
                float ratioY = bitmapHeight / height;
                scaledWidth = bitmapWidth / ratioY;

            }
            else
            {
                scaledWidth = width;
                float ratioX = bitmapWidth / width;
                scaledHeight = bitmapHeight / ratioX;
            }
            Bitmap resizedBitmap = Bitmap.CreateScaledBitmap(bitmap, (int)scaledWidth, (int)scaledHeight, true);
            using (var resizedBitmapStream = new MemoryStream())
            {
                resizedBitmap.Compress(Bitmap.CompressFormat.Jpeg, 92, resizedBitmapStream);
                var byteArray = resizedBitmapStream.ToArray();
                try
                {
                    resizedBitmapStream.Close();
                }
                catch (Exception)
                {
                    //IGNORE
                }
                finally
                {
                    // Recycling frees the native pixel memory at once; the byte array was copied
                    // out before this step, so the result is unaffected.
                    if (!bitmap.IsRecycled)
                    {
                        bitmap.Recycle();
                    }
                    if (!resizedBitmap.IsRecycled)
                    {
                        resizedBitmap.Recycle();
                    }
                    System.GC.Collect();
                }
                return byteArray;
            }

        }
    }
}
