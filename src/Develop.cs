/*
 * Plain container of four settable URL strings (main, web view, license, updater), each
 * initialized to empty, with no other behavior.
 */
namespace LorlaRia
{
    internal class Develop
    {
        public string url { get; set; } = string.Empty;
        public string webviewUrl { get; set; } = string.Empty;
        public string licenseUrl { get; set; } = string.Empty;
        public string updatorUrl { get; set; } = string.Empty;


        /*========== initialize ==========*/
        public Develop()
        {
        }
    }
}
