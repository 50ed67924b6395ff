using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Web;

namespace Online
{
    /// <summary>
    /// Submits a completion time for a level under a player name. The reply may carry the top
    /// scores, the player's own entry and a message of the day.
    /// </summary>
    public class PostHighScore : Transaction
    {
        #region members

        private string                      m_name;
        private int                         m_level;
        private float                       m_time;
        private string                      m_lang;
        private PostHighScore.Response      m_response;
        /// <summary>
        /// Throws until the transaction has completed. After completion it can still be null if the
        /// reply failed to parse.
        /// </summary>
        public PostHighScore.Response    response      { get { if (!completed) throw new Exception("Attempt to get PostHighScore response when it's not completed"); return m_response; } }

        #endregion // members

        #region public API

        /// <summary>
        /// Initializes a new instance of the <see cref="PostHighScore"/> class.
        /// </summary>
        /// <param name="time">Time in seconds</param>
        /// <param name="lang"> ISO 639-1 two character language code lowercase</param>
        public PostHighScore(string name, int level, float time, string lang)
        {
            m_name = name;
            m_level = level;
            m_time = time;
            m_lang = lang;
        }

        #endregion // public API

        #region embedded classes

        [XmlTypeAttribute("response")]
        public class Response
        {
            public int result;      // required
            public string error;
            public int sid;
            public List<highscore> topscores;
            public highscore player;
            public string motd;
        }

        #endregion // embedded classes

        #region overrides
        /// <summary>
        /// Banned devices never send scores. The request is dropped silently, so it neither queues
        /// nor reports an error.
        /// </summary>
        public override void process ()
        {
            // The shared error is cleared first, so a later check reflects only this submission.
            if(!TheOnline.instance.banned)
            {
                // clear out any previous error
                TheOnline.instance.resetError();

                // now do it
                base.process ();
            }
        }

        protected override string	service			{ get { return "add_score.php"; } }
        /// <summary>
        /// Only the name is URL-encoded because it is free player text. The level, time and
        /// language are formatted as they stand, and the time uses the invariant culture's number
        /// format, so its decimal separator is always a point.
        /// </summary>
        protected override string	postVars		{ get { return string.Format(CultureInfo.InvariantCulture,"name={0}&level={1}&time={2}&id={3}&lang={4}",HttpUtility.UrlEncode(m_name),m_level,m_time,TheOnline.instance.deviceID,m_lang); } }
        protected sealed override void		OnConcluded	()
        {
            var serializer = new XmlSerializer(typeof(Response));
            using (var reader = XmlReader.Create(new StringReader(responseString)))
            {
                try
                {
                    // The response is kept even when result is not OK, so error details stay
                    // readable through response.
                    m_response = (Response)serializer.Deserialize(reader);

                    // A non-zero result is passed on as an Errors value; codes the enum does not
                    // list still cast without throwing.
                    if (m_response.result != (int)Errors.OK)
                        handleError((Errors)m_response.result, m_response.error);
                }
                catch (Exception exception)
                {
                    handleError(Errors.UNKNOWN,string.Format("Exception: {0} fired in PostHighScore::OnConcluded.  Message {1}",exception.ToString(),exception.Message));
                }
            }
        }

        #endregion // overrides
    }

}
