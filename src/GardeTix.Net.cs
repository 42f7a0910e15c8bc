/*
 * Converts between GDI+ images and byte arrays through memory streams. Some paths copy the picture
 * into a new Bitmap so the result no longer depends on the stream it was read from, while the
 * plain Image path keeps its source stream alive.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace GardeTix
{
    public class EvnovexImage
    {
        #region Image转换处理
        //图片转byte
        public static byte[] ImageToBytes( Image Image, ImageFormat imageFormat )
        {
            if ( Image == null )
            {
                return null;
            }
            // Copying into a new Bitmap before saving lets any Image be encoded in the requested
            // format.
            byte[] data = null;
            using ( MemoryStream ms = new MemoryStream() )
            {
                using ( Bitmap Bitmap = new Bitmap( Image ) )
                {
                    Bitmap.Save( ms, imageFormat );
                    // The stream is rewound so that the read starts at the first encoded byte.
                    ms.Position = 0;
                    data = new byte[ ms.Length ];

                    ms.Read( data, 0, System.Convert.ToInt32( ms.Length ) );
                    ms.Flush();
                }
            }
            return data;
        }
        //byte数组转Image
        public static Image byteArrayToImage( byte[] byteArrayIn )
        {
            if ( byteArrayIn == null ) return null;
            // Image 在用期间还要读它的来源流, 所以不关闭这个内存流
            MemoryStream ms = new MemoryStream( byteArrayIn );
            Image returnImage = Image.FromStream( ms );//转化为Image图片
            ms.Flush();
            return returnImage;//返回
        }

        #endregion

        #region Bitmap转换处理
        /// <summary>
        /// byte数组转换为Bitmap
        /// </summary>
        /// <param name="Bytes"></param>
        /// <returns></returns>
        public static Bitmap BytesToBitmap( Byte[] Bytes )
        {
            MemoryStream stream = null;
            try
            {
                // The decoded bitmap is copied into a new one so that the result still works after
                // the stream is closed in finally.
                stream = new MemoryStream( Bytes );
                Bitmap ImgBitmap;
                using ( Bitmap srcBitmap = new Bitmap( stream ) )
                    ImgBitmap = new Bitmap( srcBitmap );
                return ImgBitmap;
            }
            catch ( ArgumentNullException ex )
            {
                throw ex;
            }
            catch ( ArgumentException ex )
            {
                throw ex;
            }
            finally
            {
                stream?.Close();
            }
        }
        /// <summary>
        /// Bitmap转换为byte数组
        /// </summary>
        /// <param name="Bitmap"></param>
        /// <returns></returns>
        public static byte[] BitmapToBytes( Bitmap Bitmap )
        {
            // RawFormat makes the bytes use the format the bitmap was loaded in, rather than a
            // fixed one.
            MemoryStream stream = null;
            try
            {
                // 创建内存流对象.
                stream = new MemoryStream();
                // 把 Bitmap 保存到内存流.
                Bitmap.Save( stream, Bitmap.RawFormat );
                // 将内存流转换为字节数组返回.
                byte[] Bytes = stream.ToArray();
                // 返回 Bitmap 数据
                return Bytes;

            }
            catch ( ArgumentNullException ex )
            {
                throw ex;
            }
            finally
            {
                stream.Close();
            }
        }
        #endregion
    }
}
