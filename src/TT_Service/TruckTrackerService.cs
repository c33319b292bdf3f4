/*
 * Runs the e-mail reminder process as a service: Main hands an instance to ServiceBase.Run,
 * OnStart builds the process from the TruckTracker connection string and the IsDBTTWeb setting,
 * and OnStop closes it down.
 */
using System;
using System.Configuration;
using System.ServiceProcess;

namespace TT_Service
{
    /// <summary>
    /// The Windows service: runs the e-mail reminder process with the settings in App.config.
    /// </summary>
    class TruckTrackerService : ServiceBase
    {
        private EmailReminderProcess erp;

        public TruckTrackerService()
        {
            this.ServiceName = "Truck Tracker Service";
        }

        static void Main()
        {
            ServiceBase.Run(new TruckTrackerService());
        }

        protected override void OnStart(string[] args)
        {
            // A missing IsDBTTWeb setting converts to false; text other than true or false throws.
            erp = new EmailReminderProcess(ConfigurationManager.ConnectionStrings["TruckTracker"].ConnectionString,
                Convert.ToBoolean(ConfigurationManager.AppSettings["IsDBTTWeb"]));
        }

        protected override void OnStop()
        {
            erp.CloseDownProcess();
        }
    }
}
