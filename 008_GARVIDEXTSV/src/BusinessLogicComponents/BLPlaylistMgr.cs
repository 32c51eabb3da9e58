using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    #region  VM Business Logic Components Assembly BLPlaylistMgr.cs

    /// <summary>
    /// BusinessLogicComponent: Play List Manager
    /// 
    /// Play List Manager initialize, load, and populates the play list.
    /// </summary>
    public class BLPlaylistMgr
    {
        /// <summary>
        /// Private Member
        /// </summary>
        private readonly TSVMgr _parent;

        /// <summary>
        /// Private Member
        /// </summary>
        private int _videoIndex;

        /// <summary>
        /// Private Member
        /// </summary>
        private int _nVideos;

        /// <summary>
        /// <code>
        /// Log object.
        /// </code>
        /// </summary>
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(
            MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Private Member
        /// </summary>
        private readonly List<VideoInfo> _vendVideos = new List<VideoInfo>();

        /// <summary>
        /// Play List Manager
        /// <param name="owner"></param>
        /// </summary>
        public BLPlaylistMgr(TSVMgr owner)
        {
            // Configures log4net from the XML configuration before the first debug message is
            // written.
            log4net.Config.XmlConfigurator.Configure();
            _log.Debug("::BLPlaylistMgr()");

            _parent = owner;

            // the initial location of the play list file
            if (!string.IsNullOrEmpty(_parent.MachineSettings.VideoPath))
            {
                // load the play list file
                LoadPlaylist(_parent.MachineSettings.VideoPath);
            }
        }

        /// <summary>
        /// Public Method
        /// </summary>
        public string PlaylistDirectory
        {
            get
            {
                // Returns the folder that holds the playlist file, so relative video file names
                // can be resolved against it.
                return !string.IsNullOrEmpty(_parent.MachineSettings.VideoPath)
                           ? Path.GetDirectoryName(_parent.MachineSettings.VideoPath)
                           : null;
            }
        }

        /// <summary>
        /// Private Method
        /// </summary>
        /// <param name="playlistPath"></param>
        private void LoadPlaylist(string playlistPath)
        {
            // loads the playlist.pls.xml
            XDocument p = XDocument.Load(playlistPath);

            // then get the <segment name="vend">
            XElement e = p.Descendants("segment")
                .FirstOrDefault(el => el.Attribute("name").Value.Equals("vend"));

            // retrieve element <fileName auditId=?>
            foreach (XElement el in e == null
                         ? Enumerable.Empty<XElement>()
                         : e.Descendants("files").Take(1).Descendants("fileName"))
            {
                // The auditId attribute is optional; a missing one leaves AuditId null rather than
                // throwing.
                XAttribute audit = el.Attribute("auditId");
                string auditId = audit != null ? audit.Value : null;

                VideoInfo vi = new VideoInfo
                {
                    AuditId = auditId,
                    Filename = el.Value
                };
                
                _log.DebugFormat("Adding video info for {0} = {1}", vi.AuditId, vi.Filename);
                _vendVideos.Add(vi);
            }

            // The count is cached here, and the rotation in GetNextVendVideo depends on it
            // matching the list.
            _nVideos = _vendVideos.Count;
            _videoIndex = 0;
        }

        /// <summary>
        /// Retrieve the next video.
        /// </summary>
        /// <returns></returns>
        public VideoInfo GetNextVendVideo()
        {
            _log.DebugFormat("GetNextVendVideo({0})", _videoIndex);

            // Returns null when no playlist was loaded or the vend segment lists no files.
            if (_vendVideos == null || _nVideos == 0)
                return null;

            var result = _vendVideos[_videoIndex];
            // The index wraps around, so with 3 videos the order is 0, 1, 2, 0, 1, and so on.
            _videoIndex = (_videoIndex + 1) % _nVideos;
            _log.DebugFormat("GetNextVendVideo updated index ({0})", _videoIndex);

            // return a copy of the video info so that callers future changes do not corrupt our data
            return result.Clone();
        }

        /// <summary>
        /// Play List Manager
        /// VideoInfo describe video files being played when unit vend.
        /// </summary>
        public class VideoInfo
        {
            /// <summary>
            /// Property for audit id
            /// </summary>
            public string AuditId { get; set; }
            /// <summary>
            /// Property for file name
            /// </summary>
            public string Filename { get; set; }

            /// <summary>
            /// Clones this instance.
            /// </summary>
            /// <returns></returns>
            public VideoInfo Clone()
            {
                return new VideoInfo
                {
                    AuditId = AuditId,
                    Filename = Filename
                };
            }
        }
    }

    #endregion
}
