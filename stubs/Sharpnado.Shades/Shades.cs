// Stand-in for the Sharpnado.Shades package, which the registry does not serve. The app only
// initialises it; it has no shadows to draw on a console.
namespace Sharpnado.Shades
{
    public static class Initializer
    {
        public static void Initialize(bool loggerEnable, bool debugLogEnable, string[] tagsFilter = null, System.Action<string> logger = null)
        {
        }
    }
}
