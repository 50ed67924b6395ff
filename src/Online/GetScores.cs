/*
 * Fetches one page of a level's high score table from get_scores.php. The constructor fixes the
 * level, start position and count. postVars turns these into a form string, adding the device ID
 * that TheOnline.instance holds when postVars is read. OnConcluded deserializes the XML reply into
 * a Response, which the response property exposes. A non-OK result or a parsing exception is
 * reported through handleError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace Online
{
    public class GetScores : Transaction
    {
        #region members

        private int							m_levelNo;
        private int							m_first;
        private int							m_count;
        private GetScores.Response			m_response;

        public int							levelNo { get { return m_levelNo; } }
        public int							first	{ get { return m_first; } }
        public int							count	{ get { return m_count; } }
        /// <summary>
        /// Throws until completed. If the reply failed to parse, it returns whatever m_response
        /// held before, which is null on a new instance.
        /// </summary>
        public GetScores.Response			response { get { if(!completed) throw new Exception("Attempt to access GetScores.response when it's not complete"); return m_response; } }

        #endregion // members

        #region embedded classes

        [XmlTypeAttribute("response")]
        public class Response
        {
            // the only elements returned from this query are result & highscores
            public int result;  // required
            public string error;
            public List<highscore> highscores;
        }

        #endregion // embedded classes

        #region construction
		public GetScores(int levelNo, int first, int count)
        {
            m_levelNo = levelNo;
            m_first = first;
            m_count = count;
        }
        
        #endregion // construction

        #region overrides

        protected override string	service			{ get { return "get_scores.php"; } }
        /// <summary>
        /// For example, levelNo 3, first 10 and count 20 give
        /// level=3&amp;offset=10&amp;count=20&amp;id= followed by the device ID; first is sent
        /// under the name offset.
        /// </summary>
        protected override string	postVars		{ get { return string.Format("level={0}&offset={1}&count={2}&id={3}", m_levelNo, m_first, m_count, TheOnline.instance.deviceID); } }
        protected sealed override void	OnConcluded	()
        {
            var serializer = new XmlSerializer(typeof(Response));
            using (var reader = XmlReader.Create(new StringReader(responseString)))
            {
                try
                {
                    m_response = (Response)serializer.Deserialize(reader);

                    if (m_response.result != (int)Errors.OK)
                        handleError((Errors)m_response.result, m_response.error);
                }
                catch (Exception exception)
                {
                    handleError(Errors.UNKNOWN,string.Format("Exception: {0} fired in GetScores::OnConcluded.  Message {1}",exception.ToString(),exception.Message));
                }
            }
        }

        #endregion // overrides
    }
}
