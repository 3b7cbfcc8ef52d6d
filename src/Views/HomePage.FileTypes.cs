/*
 * Holds the format tables for the home page as two static fields on the partial HomePage class.
 * One maps each category key to its lowercase file extensions, which have no leading dot. The
 * other lists every extension in one flat sequence. Neither field is built from the other, so
 * adding or removing a format means editing both literals the same way.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using Uniforms.Images;
using Rg.Plugins.Popup.Services;
using WatsonWebserver;
using Xamarin.Essentials;
using Xamarin.Forms;
using HttpMethod = System.Net.Http.HttpMethod;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Xamarin.Forms.Xaml;

namespace FormatConvert_Mobile.Views {
    public partial class HomePage : ContentPage {
        /// <summary>
        /// Maps each category key, such as "word" or "3d", to an array of its extensions, and the
        /// order of the entries follows the initializer. Keys use the default ordinal string
        /// comparer, so lookups are case-sensitive: "Word" is not found, and the indexer throws
        /// KeyNotFoundException for a missing key. An extension may sit under more than one key,
        /// since "obj" and "stl" appear under both "cad" and "3d". A reverse lookup from an
        /// extension to its category can therefore match two keys. The field is public, static and
        /// not readonly, so every page shares the same instance.
        /// </summary>
        public static Dictionary<string, IEnumerable<string>> types = new Dictionary<string, IEnumerable<string>> {
            {
                "word",
                new [] { "doc", "docx", "dot", "docm", "dotx", "dotm", "rtf", "chm", "odt", "ott", "md", "txt" }
            },
            {
                "excel",
                new [] { "xls", "xlsx", "xlsb", "xlsm", "xlt", "xltx", "xltm", "csv", "tsv", "ods", "sxc", "fods" }
            },
            {
                "ppt",
                new [] { "ppt", "pptx", "pot", "pps", "potx", "ppsx", "pptm", "ppsm", "odp", "otp" }
            },
            {
                "cad",
                new [] { "dwg", "dxf", "dgn", "ifc", "iges", "stl", "dwt", "plt", "dwf", "dwfx", "cff2", "obj" }
            },
            {
                "image",
                new [] {
                    "bmp", "gif", "dicom", "djvu", "dng", "emf", 
                    "jpg", "jpeg", "odg", "png", "apng", "svg", "tiff", 
                    "dib", "eps", "webp", "wmf", "cdr", "cmx", "otg", "emz", 
                    "wmz", "tga", "svgz"
                }
            },
            {
                "visio",
                new [] { "vsdx", "vdx", "vsx", "vsd", "vtx", "vssx", "vstx", "vsdm", "vssm", "vstm", "vdw", "vss", "vst" }
            },
            {
                "html",
                new [] { "html", "mhtml", "xhtml" }
            },
            {
                "epub",
                new [] { "epub" }
            },
            {
                "pdf",
                new [] { "pdf" }
            },
            {
                "3d",
                new [] { "3ds", "fbx", "dae", "amf", "rvm", "drc", "gltf", "obj", "ply", "u3d", "stl" }
            }
        };
        /// <summary>
        /// Repeats the dictionary's arrays one after another in the same category order, from
        /// "word" through "3d". Because "obj" and "stl" come once from the cad block and once from
        /// the 3d block, the list has 99 entries but only 97 distinct values. A Contains check
        /// still works, but counting or listing the entries shows those two twice unless Distinct
        /// is applied.
        /// </summary>
        public static IEnumerable<string> allTypes = new [] {
            "doc", 
            "docx", 
            "dot", 
            "docm", 
            "dotx", 
            "dotm", 
            "rtf", 
            "chm", 
            "odt", 
            "ott", 
            "md", 
            "txt",
            "xls", 
            "xlsx", 
            "xlsb", 
            "xlsm", 
            "xlt", 
            "xltx", 
            "xltm", 
            "csv", 
            "tsv", 
            "ods", 
            "sxc", 
            "fods",
            "ppt",
            "pptx",
            "pot",
            "pps",
            "potx",
            "ppsx",
            "pptm",
            "ppsm",
            "odp",
            "otp",
            "dwg",
            "dxf",
            "dgn",
            "ifc",
            "iges",
            "stl",
            "dwt",
            "plt",
            "dwf",
            "dwfx",
            "cff2",
            "obj",
            "bmp",
            "gif",
            "dicom",
            "djvu",
            "dng",
            "emf",
            "jpg",
            "jpeg",
            "odg",
            "png",
            "apng",
            "svg",
            "tiff",
            "dib",
            "eps",
            "webp",
            "wmf",
            "cdr",
            "cmx",
            "otg",
            "emz",
            "wmz",
            "tga",
            "svgz",
            "vsdx",
            "vdx",
            "vsx",
            "vsd",
            "vtx",
            "vssx",
            "vstx",
            "vsdm",
            "vssm",
            "vstm",
            "vdw",
            "vss",
            "vst",
            "html",
            "mhtml",
            "xhtml",
            "epub",
            "pdf",
            "3ds",
            "fbx",
            "dae",
            "amf",
            "rvm",
            "drc",
            "gltf",
            "obj",
            "ply",
            "u3d",
            "stl"
        };
    }
}
