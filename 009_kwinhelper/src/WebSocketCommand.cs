namespace kwinhelper
{
    /// <summary>
    /// The commands of the helper's kfseditor mode (khelper://kfseditor/...).
    /// </summary>
    class WebSocketCommand
    {
        /// <summary>
        /// Edits the file of one edit URL: downloads it to the local cache (Ready), opens it in its
        /// program (Open) and returns once it is closed again and the changes are saved back, or the
        /// edit is cancelled when nothing changed (WaitForExit).
        /// </summary>
        public static void doKfsEditor(string url)
        {
            KfsEditor editor = new KfsEditor(url);
            if (editor.Ready())
            {
                editor.Open();
                editor.WaitForExit();
            }
        }
    }
}
