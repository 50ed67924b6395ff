/*
 * Obtains a fresh device ID from register.php, which is sent no post variables, and keeps the ID
 * once the XML reply parses with result OK. A non-OK result goes to handleError with the server's
 * code and message, and a parsing exception goes there as Errors.UNKNOWN. ReplaceDeviceID derives
 * from this class and inherits the sealed OnConcluded, so a change here alters both.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace Online
{
    public class GetNewDeviceID : Transaction
    {
        #region members

        public string deviceID { get { return m_deviceID; } }

        /// <summary>
        /// Stays empty until a reply with result OK arrives; an error reply or an exception leaves
        /// it unchanged.
        /// </summary>
        private string m_deviceID = string.Empty;

        #endregion // members

        #region embedded classes

        public class response
        {
            // result & deviceID are the only elements returned from this query
            public int result;  // required
            public string deviceID;
            public string error;
        }

        #endregion // embedded classes

        #region construction

        public GetNewDeviceID() {}

        #endregion // construction

        #region overrides

        protected override string		service			{ get { return "register.php"; } }
        protected override string		postVars		{ get { return ""; } }
        protected sealed override void	OnConcluded	()
		{
            var serializer = new XmlSerializer(typeof(response));
            using (var reader = XmlReader.Create(new StringReader(responseString)))
            {
                try
                {
                    var rsp = (response)serializer.Deserialize(reader);
                    if(rsp.result==(int)Errors.OK)
                    {
                        m_deviceID = rsp.deviceID;
                    }
                    else
                    {
                        // The cast keeps any code the server sends, even one not named in Errors,
                        // because a C# enum cast does not check the value.
                        handleError((Errors)rsp.result, rsp.error);
                    }
                }
                catch (Exception exception)
                {
                    handleError(Errors.UNKNOWN,string.Format("Exception: {0} fired in GetNewDeviceID::OnConcluded.  Message {1}",exception.ToString(),exception.Message));
                }
            }
        }

        #endregion // overrides
    }
}
