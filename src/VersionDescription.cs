/*
 * Holds the program's names, version, credits text and links as compile-time string constants,
 * along with four images kept as base64 text.
 */
namespace Txs
{
    /// <summary>
    /// What the credits page tells of the program, and its built-in images (base64). The images are
    /// blank 1x1 placeholders.
    /// </summary>
    class VersionDescription
    {
        public const string txs_shortname = "Txs";
        public const string txs_longname = "Txs XML script server";
        public const string txs_version = "1.0";
        public const string txs_release_date = "2026-12-13";
        public const string txs_author = "Txs developers";
        public const string txs_location = "sourceforge.net";
        public const string txs_comments = "Serves files and runs .txs scripts on posted XML.";
        /// <summary>
        /// French counterpart of txs_comments.
        /// </summary>
        public const string txs_comments_fr = "Sert des fichiers et exécute des scripts .txs sur le XML posté.";
        public const string txs_contact = "txs@localhost";
        public const string txs_project = "http://sourceforge.net/projects/txs";
        /// <summary>
        /// This link already carries a query string, so any further parameter must be joined with
        /// an ampersand, not a question mark.
        /// </summary>
        public const string txs_firefoxurl = "http://www.mozilla.org/products/firefox/?from=txs";
        public const string txs_xformsurl = "http://www.mozilla.org/projects/xforms/";
        /// <summary>
        /// These are base64 text, so each string is about four thirds the length of the image
        /// bytes; a Content-Length has to be taken from the decoded bytes, not from the string.
        /// </summary>
        public const string txs_icon = "AAABAAEAAQEAAAEAIAAwAAAAFgAAACgAAAABAAAAAgAAAAEAIAAAAAAACAAAAAAAAAAAAAAAAAAAAAAAAAD/////AAAAAA==";
        public const string txs_logo = "R0lGODlhAQABAIAAAP///////ywAAAAAAQABAAACAkQBADs=";
        public const string txs_photo = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/wAALCAABAAEBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAAB//EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8AQH//2Q==";
        public const string txs_firefoxlogo = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==";
    }
}
