/*
 * Opens an SQL Accounting session through the SQLAcc.BizApp COM server and logs in to the company
 * given by the adb and adcf pair. Connect keeps reusing a session that is already logged in, and
 * logs in again when it is forced, not logged in, or logged in to another company. The static
 * loggedInKey holds the company last logged in and is shared by every Connector in the process.
 * Kill logs out, frees the COM object and ends SQLAcc processes, and FreeBiz releases COM
 * references.
 */
using NLog;
using System;

namespace VelriRix.Business.SQLAccounting 
{
    public class Connector
    {

        private readonly string adb;
        private readonly string adcf;        
        private readonly string username;
        private readonly string password;

        /// <summary>
        /// Because this is static, a Connector for another company sees the key set by an earlier
        /// one.
        /// </summary>
        private static string loggedInKey; // tracks which adb|adcf company this host session is logged into
        private dynamic comServer;
        private Logger logger = LogManager.GetCurrentClassLogger();

        public Connector(string adb, string adcf, string username = "ADMIN", string password = "ADMIN")
        {
            this.adb       = adb;
            this.adcf      = adcf;
            this.username  = username;
            this.password  = password;
        }

        public object Connect(bool force = false)
        {
            // For example, adb "X" and adcf "Y" give the key "X|Y".
            string requestedKey = adb + "|" + adcf;

            Type type = Type.GetTypeFromProgID("SQLAcc.BizApp");
            comServer = Activator.CreateInstance(type);

            // IsLogin is read on the new object before any Login. On the first Connect in a
            // process, loggedInKey is null, so a server that is already logged in counts as
            // another company.
            var otherCompany = comServer.IsLogin && loggedInKey != requestedKey;
            if (otherCompany)
            {
                logger.Error($"Active SQLAcc session belongs to a different company than requested " +
                             $"(was '{loggedInKey}', requested '{requestedKey}'); forcing re-login to prevent cross-company data write");
                Kill();
                comServer = Activator.CreateInstance(type);
            }

            if (!comServer.IsLogin || force || otherCompany)
            {
                try
                {
                    comServer.Login(username, password, adcf, adb);
                    comServer.Minimize();
                    loggedInKey = requestedKey;
                    logger.Info("Connected to db=" + adb + ", dcf=" + adcf);
                }
                catch(Exception ex)
                {                    
                    // The COM object is released, and the original exception is replaced by one
                    // with no details.
                    FreeBiz(comServer);
                    throw new ApplicationException("Not connected");
                }
            }

            if (comServer.IsLogin)
            {
                int buildNo = comServer.BuildNo;
            }

            return comServer;
        }

        public void FreeBiz(object AbizObj)
        {
            // ReleaseComObject returns the remaining reference count, so the loop repeats until it
            // reaches zero.
            var result = System.Runtime.InteropServices.Marshal.ReleaseComObject(AbizObj);
            while (result > 0)
            {
                logger.Info(result);
                result = System.Runtime.InteropServices.Marshal.ReleaseComObject(AbizObj);
            }
        }

        public void Logout()
        {
            bool allowLogout = false;
            if (allowLogout && comServer != null)
            {
                comServer.Logout();
                FreeBiz(comServer);
            }
        }

        public void Kill()
        {
            if (comServer != null)
            {
                comServer.Logout();
                FreeBiz(comServer);
                comServer = null;
            }
            // Collection and finalizers run before the processes are ended.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();

            try
            {
                // This ends every process named SQLAcc, not just the one behind this connector.
                // Errors are logged, not thrown.
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName("SQLAcc");
                logger.Info(string.Format("Kill: found {0} SQLAcc.exe process(es) to terminate", processes.Length));
                foreach (System.Diagnostics.Process p in processes)
                {
                    logger.Info(string.Format("Kill: terminating SQLAcc.exe PID={0}", p.Id));
                    p.Kill();
                }
                System.Threading.Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }                             
        }
    }
}
