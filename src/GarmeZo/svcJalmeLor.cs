/*
 * Windows service that, on start, creates the save folder, opens two serial ports named in the
 * settings and hands both to an OptoHandler. When the handler's reset succeeds, its Run method
 * runs on a thread named "Opto". On stop it asks the handler to stop, waits for that thread and
 * closes both ports. A port that fails to open is logged, and the service keeps running with no
 * worker thread.
 */
using System.ServiceProcess;
using CommLibrary;

namespace GarmeZo
{
    public class svcJalmeLor : ServiceBase
    {
        private System.Threading.Thread m_OptoThread = null;
        private OptoHandler m_OptoHandler = null;
        private System.ComponentModel.IContainer components = null;
        private CommLibrary.LinxSerial linxSerial;
        private CommLibrary.OptoSerial optoSerial;

        public svcJalmeLor()
        {
            InitializeComponent();
        }

        private void Startup()
        {
            // Both ports are closed first, so opening always starts from a closed state.
            optoSerial.Close();
            linxSerial.Close();

            if (!optoSerial.Open(Properties.Settings.Default.OptoPort))
            {
                Global.messLog.Flush("Unable to open Opto Port: " + optoSerial.LastError);
                return; 
            }
            if (!linxSerial.Open(Properties.Settings.Default.LinxPort))
            {
                Global.messLog.Flush("Unable to open LINX Port: " + linxSerial.LastError);
                // The Opto port is closed again so that a failed start leaves neither port open.
                optoSerial.Close();
                return;
            }
            
            m_OptoHandler = new OptoHandler();
            m_OptoHandler.OptoPort = optoSerial;
            m_OptoHandler.LinxPort = linxSerial;
            Global.messLog.Flush("Sending Reset...");
            // On a failed reset the handler is dropped, so OnStop skips RequestStop and Join.
            if (m_OptoHandler.OptoReset("Continue"))
            {
                System.Threading.ThreadStart ts = new System.Threading.ThreadStart(m_OptoHandler.Run);
                m_OptoThread = new System.Threading.Thread(ts);
                m_OptoThread.Name = "Opto";
                m_OptoThread.Start();
            }
            else
                m_OptoHandler = null;

        }

        protected override void OnStart(string[] args)
        {
            NorleRio.myDirectory.Create(Properties.Settings.Default.SavePath);
            Startup();
        }

        protected override void OnStop()
        {
            Global.messLog.Flush("Stopping Linx/Opto Process");
            if (m_OptoHandler != null)
            {
                m_OptoHandler.RequestStop();
                // Join blocks until Run returns, so the ports are closed only after the worker is
                // done.
                m_OptoThread.Join();
            }

            optoSerial.Close();
            linxSerial.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.linxSerial = new CommLibrary.LinxSerial(this.components);
            this.optoSerial = new CommLibrary.OptoSerial(this.components);
            this.linxSerial.Port = null;
            this.optoSerial.Port = null;
            this.ServiceName = "svcGarmeZo";
        }
    }
}
