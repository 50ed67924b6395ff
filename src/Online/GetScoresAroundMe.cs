/*
 * Asks around_me.php for high scores on a level, sending the offset and count exactly as given
 * plus the device ID that TheOnline.instance holds. The XML reply is deserialized into a Response
 * shaped like GetScores.Response, with result, error and highscores. It is stored for the response
 * property even when its result is an error. A non-OK result goes to handleError with the server's
 * code, and a parsing exception goes there as Errors.UNKNOWN.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

using Online;

namespace Online
{
    public class GetScoresAroundMe : Transaction
    {
        #region members

        public int levelNo { get { return m_levelNo; } }
        public int offset { get { return m_offset; } }
        public int count { get { return m_count; } }
        /// <summary>
        /// Readable only once completed. A completed transaction may still hold an error in
        /// response.result, so callers should check it before using highscores.
        /// </summary>
        public GetScoresAroundMe.Response response { get { if (!completed) throw new Exception("Attempt to access GetScoresAroundMe.response when it's not complete"); return m_response; } }

        private int m_levelNo;
        private int m_offset;
        private int m_count;
        private GetScoresAroundMe.Response m_response;

        #endregion // members

        #region embedded classes

        [XmlTypeAttribute("response")]
        public class Response
        {
            // result & highscores the only elements returned
            public int result;		// required
            public string error;
            public List<highscore> highscores;
        }

        #endregion // embedded classes

        #region construction
        public GetScoresAroundMe(int levelNo, int offset, int count)
        {
            m_levelNo = levelNo;
            m_offset = offset;
            m_count = count;
        }

        #endregion // construction

        #region overrides
        protected override string service { get { return "around_me.php"; } }
        /// <summary>
        /// For example, levelNo 2, offset 5 and count 10 give
        /// level=2&amp;offset=5&amp;count=10&amp;id= followed by the device ID.
        /// </summary>
        protected override string postVars { get { return string.Format("level={0}&offset={1}&count={2}&id={3}", m_levelNo, m_offset, m_count, TheOnline.instance.deviceID); } }
        protected sealed override void OnConcluded()
        {
            var serializer = new XmlSerializer(typeof(Response));
            using (var reader = XmlReader.Create(new StringReader(responseString)))
            {
                try
                {
                    m_response = (GetScoresAroundMe.Response)serializer.Deserialize(reader);

                    if (m_response.result != (int)Errors.OK)
                        handleError((Errors)m_response.result, m_response.error);

                }
                catch (Exception exception)
                {
                    handleError(Errors.UNKNOWN, string.Format("Exception: {0} fired in GetScoresAroundMe::OnConcluded.  Message {1}", exception.ToString(), exception.Message));
                }
            }
        }

        #endregion // overrides

    }
}
