/*
 * Looks up images and icons by name in the UpFile.Properties.Resources resource set through one
 * lazily created ResourceManager. GetImage and GetIcon return null for names that are not found
 * and cast anything found to the requested type.
 */
using System.Drawing;
using System.Reflection;
using System.Globalization;
using System.Resources;

namespace UpFile.Properties {
    using System.Diagnostics;
    using System.ComponentModel;
    
    
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class ImageResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Nothing assigns resourceCulture, so lookups pass null and the ResourceManager uses the
        /// current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ImageResources() {
        }
        
        /// <summary>
        ///   返回此类使用的缓存的 ResourceManager 实例。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Created on first use and then cached. It reads the same embedded resources as
                // the Resources class, found through that class's assembly.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("UpFile.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        /// <summary>
        /// 获取图片资源
        /// </summary>
        /// <param name="ImageName">名称</param>
        /// <returns></returns>
        public static Bitmap GetImage(string ImageName)
        {
            object obj = ResourceManager.GetObject(ImageName, resourceCulture);
            if (obj == null)
            { obj = ResourceManager.GetObject(ImageName, resourceCulture); }

            // A resource that is not a Bitmap throws InvalidCastException here; null passes
            // through unchanged.
            return (Bitmap)obj;
            
        }

        /// <summary>
        /// 获取图标资源
        /// </summary>
        /// <param name="ImageName">名称</param>
        /// <returns></returns>
        public static Icon GetIcon(string ImageName)
        {
            object obj = ResourceManager.GetObject(ImageName, resourceCulture);
            if (obj == null)
            { obj = ResourceManager.GetObject(ImageName, resourceCulture); }
            // Same rules as GetImage, but with an Icon cast.
            return (Icon)obj;
        }
    }
}
