/*
 * Sends a log entry made of a level number and a time to add_log.php. process does nothing while
 * TheOnline.instance reports the device as banned. Otherwise it clears the shared error state and
 * only then hands over to the base process. The reply carries only a result and error text, and a
 * non-OK result or a parsing exception is passed to handleError.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace Online
{
    public class LevelLog : Transaction
    {
        #region members

        // 0 for non-level related logs
        private int						m_level;
        private float					m_time;

        private LevelLog.Response		m_response;
        /// <summary>
        /// Guarded by succeeded rather than by the completed check used in the score transactions,
        /// so it throws whenever succeeded is false.
        /// </summary>
        public LevelLog.Response		response	{ get { if(!succeeded) throw new Exception("Attempt to get LevelLog response when it's not succeeded"); return m_response; } }

        #endregion // members

        #region embedded classes

        [XmlTypeAttribute("response")]
        public class Response
        {
            // the only element is result
            public int result;          // required
            public string error;
        }

        #endregion // embedded classes

        #region public API

        // initialise
		public LevelLog(int level, float time)
        {
            m_level = level;
            // Kept as a float; postVars formats it with the invariant culture, so 12.5 is sent as
            // time=12.5 in every locale.
            m_time = time;
        }

        /// <summary>
        /// A banned device never reaches base.process, and resetError is skipped as well, so any
        /// earlier error stays in place.
        /// </summary>
        public override void process ()
        {
            // only add the log if we're not banned
            if(!TheOnline.instance.banned)
            {
                // clear out the previous error
                TheOnline.instance.resetError();

                // now do it
                base.process ();
            }
        }

        #endregion // public API

        #region overrides

        protected override string   service         { get { return "add_log.php"; } }
        /// <summary>
        /// The time is formatted with the invariant culture, just as in PostHighScore.
        /// </summary>
        protected override string	postVars		{ get { return string.Format(CultureInfo.InvariantCulture,"level={0}&time={1}&id={2}",m_level,m_time,TheOnline.instance.deviceID); } }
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
                    handleError(Errors.UNKNOWN,string.Format("Exception: {0} fired in LevelLog::OnConcluded.  Message {1}",exception.ToString(),exception.Message));
                }
            }
        }

        #endregion // overrides
    }
}
