// Stand-in for Windows' Service Control Manager, as System.ServiceProcess.ServiceController shows it.
// The served package throws PlatformNotSupportedException outside Windows. This one knows the two
// services that VSSClient names, both Stopped at first, and keeps their state for the life of the process.
namespace System.ServiceProcess
{
    using System.Collections;

    /// <summary>
    /// States of a service
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped,
        StartPending,
        Running
    }

    /// <summary>
    /// Controls one service of the stand-in service manager
    /// </summary>
    public class ServiceController
    {
        private static readonly Hashtable states = CreateStates();

        private readonly string serviceName;
        private ServiceControllerStatus status;

        private ServiceController(string serviceName)
        {
            this.serviceName = serviceName;
            Refresh();
        }

        private static Hashtable CreateStates()
        {
            Hashtable result = new Hashtable();
            result["VSS"] = ServiceControllerStatus.Stopped;
            result["SwPrv"] = ServiceControllerStatus.Stopped;
            return result;
        }

        #region Properties
        /// <summary>
        /// Gets the name of the service
        /// </summary>
        public string ServiceName
        {
            get { return serviceName; }
        }

        /// <summary>
        /// Gets the state of the service as of the last <see cref="Refresh"/>
        /// </summary>
        public ServiceControllerStatus Status
        {
            get { return status; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Gets a controller for each service
        /// </summary>
        public static ServiceController[] GetServices()
        {
            lock (states)
            {
                ArrayList services = new ArrayList();
                foreach (string name in states.Keys)
                {
                    services.Add(new ServiceController(name));
                }
                return (ServiceController[])services.ToArray(typeof(ServiceController));
            }
        }

        /// <summary>
        /// Reads the state of the service again
        /// </summary>
        public void Refresh()
        {
            lock (states)
            {
                status = (ServiceControllerStatus)states[serviceName];
            }
        }

        /// <summary>
        /// Starts the service
        /// </summary>
        public void Start()
        {
            SetState(ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Stops the service
        /// </summary>
        public void Stop()
        {
            SetState(ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// Start and Stop take effect at once and never throw. The real class does not wait for the
        /// new state, and it throws when the service is already in that state.
        /// </summary>
        private void SetState(ServiceControllerStatus state)
        {
            lock (states)
            {
                states[serviceName] = state;
            }
        }
        #endregion
    }
}
