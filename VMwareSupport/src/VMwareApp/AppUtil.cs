/*
 * Holds one VMware session's connection objects. The constructor builds a ServiceUtil and a
 * SvcConnection for "ServiceInstance". connect() passes this AppUtil to ServiceUtil.Init and then
 * calls ClientConnect, while disConnect() calls ClientDisconnect. Host, username, password and
 * timeout are read from the VMwareCredentialStore singleton on every call.
 */
using VMwareSupport.CredentialStore;
using log4net;
using System;

namespace VMwareSupport.VMwareApp
{
    public class AppUtil
    {
        /// <summary>
        /// Public and assigned in setup(), so any caller can replace it after construction.
        /// </summary>
        public SvcConnection _connection;
        
        private ServiceUtil _svcUtil;

        protected readonly ILog logger;

        public static AppUtil initialize()
        {
            return new AppUtil();
        }

        public AppUtil()
        {
            logger = LogManager.GetLogger(GetType());
            // Runs here so that _svcUtil is non-null before connect() or disConnect() dereference
            // it.
            setup();
        }

        public void setup()
        {
            _svcUtil = new ServiceUtil();
            _connection = new SvcConnection("ServiceInstance");
        }

        public void initConnection()
        {
            // Init gets this instance, which exposes the connection and credential getters;
            // connect() calls it before ClientConnect.
            _svcUtil.Init(this);

        }

        public void connect()
        {
            try
            {
                initConnection();
                getServiceUtil().ClientConnect();
                
            }

            catch (Exception exp)
            {
                logger.Error("Exception occured : " + exp.Message);
                // Only the message text is carried over, not the original exception object.
                throw new VimException("Error connect to VMware ESXi Server or vCenter: " + exp.Message);
            }
        }

        public void disConnect()
        {
            try
            {
                getServiceUtil().ClientDisconnect();
                
            }
            catch (Exception exp)
            {
                logger.Info("Exception occured : " + exp.Message);
                // Logged at Info level and rethrown as ArgumentException carrying only the
                // message.
                throw new ArgumentException("Exception occured :" + exp.Message);
            }

        }

        public SvcConnection getConnection()
        {
            return _connection;
        }

        public ServiceUtil getServiceUtil()
        {
            return _svcUtil;
        }

        public String getServiceUrl()
        {
            // Nothing is cached, so a change in the store is seen on the next call.
            VMwareICredentialStore vmWareCredentialStore = VMwareCredentialStore.Instance;
            return vmWareCredentialStore.GetHost();
        }

        public String getUsername()
        {
            VMwareICredentialStore vmWareCredentialStore = VMwareCredentialStore.Instance;
            return vmWareCredentialStore.GetUsername();
        }

        public String getPassword()
        {
            VMwareICredentialStore vmWareCredentialStore = VMwareCredentialStore.Instance;
            return vmWareCredentialStore.GetPassword();
        }

        public int getTimeout()
        {
            VMwareICredentialStore vmWareCredentialStore = VMwareCredentialStore.Instance;
            return vmWareCredentialStore.GetTimeout();
        }

    }
}
