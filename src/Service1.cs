/*
 * Windows service whose start hands the work to Updater on a new thread, and whose stop only sets
 * a flag shared with Updater's polling loop.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace BillSyncAutoUpdaterService
{
    public class Service1 : ServiceBase
    {
        private IContainer components = null;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Updater.BeginStart();
        }

        protected override void OnStop()
        {
            // OnStop returns at once; the loop only sees the flag when its current pass and
            // one-minute sleep have finished.
            Updater.stoprequested = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "BillSync2Updater";
        }
    }
}
