/*
 * Loads an embedded image resource and returns a separate copy, throwing when the resource is
 * missing or is not exactly the expected width and height.
 */
using System.Drawing;
using System.IO;

namespace SysaZa
{
    internal static class ClassicSkin
    {
        internal static Bitmap Load(string name,int width,int height)
        {
            using(Stream s=typeof(ClassicSkin).Assembly.GetManifestResourceStream("SysaZa.Classic."+name))
            {
                if(s==null)throw new InvalidDataException("缺少原版登录器图片："+name);
                using(Bitmap b=new Bitmap(s))
                {
                    if(b.Width!=width||b.Height!=height)throw new InvalidDataException("原版登录器图片尺寸错误："+name);
                    // Copying lets the returned bitmap outlive the disposed stream and source
                    // bitmap.
                    return new Bitmap(b);
                }
            }
        }
    }
}
