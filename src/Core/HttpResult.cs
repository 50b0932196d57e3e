namespace MxScout.Core
{
    /// <summary>
    /// An HTTP answer from a camera.
    /// </summary>
    public class HttpResult
    {
        /// <summary>
        /// Status 0 means no HTTP answer at all, so Ok and NeedsLogin are both false and Error
        /// holds the reason.
        /// </summary>
        public int Status;          // 0 = no answer at all (error on our side)
        public string ContentType = "";
        public byte[] Body = new byte[0];
        public string Error = "";
        public bool   Ok    { get { return Status >= 200 && Status < 300; } }
        public bool   NeedsLogin { get { return Status == 401; } }
        /// <summary>
        /// Decodes as UTF-8, unlike CameraConfig, which reads the camera's replies as Latin-1.
        /// </summary>
        public string Text  { get { return System.Text.Encoding.UTF8.GetString(Body ?? new byte[0]); } }
        public string Server = "", Authenticate = "";
    }

}
