/*
 * Signs a device in through signin.php by posting the device ID given to the constructor.
 * OnConcluded records the server's banned flag from every reply that parses, whatever its result.
 * It then passes a non-OK result to handleError and flags the Invalid Device result for
 * invalidDevice. A reply that cannot be parsed goes to handleError as Errors.UNKNOWN and leaves
 * both flags as they were.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace Online
{
    public class SignIn : Transaction
    {
        #region members

        // result == 201, i.e. Invalid Device is a special case - clients can respond accordingly
        public bool						invalidDevice	{ get { if(!completed) throw new Exception("Attempt to read invalidDevice before transaction completed"); return m_invalidDevice; } }
        /// <summary>
        /// Not guarded by completed, so it reads false before any reply arrives.
        /// </summary>
        public bool						banned  		{ get { return m_banned; } }

        private bool					m_invalidDevice			= false;
        private bool					m_banned  				= false;

        // in
        private string					m_deviceID				= string.Empty;
        #endregion // members

        #region embedded classes

        public class response
        {
            public int result;          // required
            public string error;
            public string msg;  			// motd
            /// <summary>
            /// A reply without a banned element leaves this at 0, so the device counts as not
            /// banned.
            /// </summary>
            public int banned = 0;      // default false
        }

        #endregion // embedded classes

        #region construction

        public SignIn(string deviceID)
        {
            m_deviceID = deviceID;
        }

        #endregion // construction

        #region overrides

        protected override string	service			{ get { return "signin.php"; } }
        protected override string	postVars		{ get { return string.Format("id={0}",m_deviceID); } }
        protected sealed override void	OnConcluded	()
		{
            var serializer = new XmlSerializer(typeof(response));
            using (var reader = XmlReader.Create(new StringReader(responseString)))
            {
                try
                {
                    var rsp = (response)serializer.Deserialize(reader);
                    m_banned = rsp.banned != 0;
                    if(rsp.result!=(int)Errors.OK)
                    {
                        // handleError runs before m_invalidDevice is set, so anything it triggers
                        // straight away still sees invalidDevice as false.
                        handleError((Errors)rsp.result,rsp.error);

                        // check for invalid device
                        if(rsp.result==(int)Errors.INVALID_DEVICEID)
                            m_invalidDevice = true;
                    }
                }
                catch (Exception exception)
                {
                    handleError(Errors.UNKNOWN,string.Format("Exception: {0} fired in SignIn::OnConcluded.  Message {1}",exception.ToString(),exception.Message));
                }
            }
        }

        #endregion // overrides
    }
}
