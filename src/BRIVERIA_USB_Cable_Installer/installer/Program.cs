/*
 * Installs or uninstalls a background Windows service and its helper programs, chosen by the first
 * command-line argument. Both paths stop the "BRIVERIA Flip Service" first. Install creates a
 * toast shortcut, reserves an HTTP URL through netsh, registers and starts the service through
 * ServiceRegister.exe, then registers a scheduled task from an XML template. Uninstall runs the
 * restore helpers, deletes the task and the shortcut, unregisters the service and resets touchpad,
 * keyboard light and G-sensor. Most failures are swallowed, and RunProcess returns null when a
 * helper cannot start.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceProcess;
using System.Xml;


namespace Installer
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                bool bUninstalling = false;
                // Only an exact lowercase "u" as the first argument selects uninstall; "U", "-u"
                // or no argument all take the install path.
                if (args != null && args.Length > 0 && args[0] == "u")
                {
                    bUninstalling = true;
                }


                // Helper executables are located in the entry assembly's folder, not the working
                // directory.
                string curPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
				if (bUninstalling)
				{
					// ReStore to default
					Process p;
					// Each restore helper gets at most 10 seconds; if it is still running, the
					// installer continues without it.
					p = RunProcess(curPath + "\\ReStoreWifiPower.exe", "");
					p?.WaitForExit(10000);

					p = RunProcess(curPath + "\\RestorePTP.exe", "");
					p?.WaitForExit(10000);
				}
            
				// Check temp service exist, and then stop it.
				Program.StopService("BRIVERIA Flip Service", 10000);            

				if (!bUninstalling)
				{
					try
					{
                        // A shortcut failure is ignored so the service install still proceeds.
                        TransformLib.LibToastInstaller.TryCreateToastShortcut();
					}
					catch (Exception)
					{
					}

					Process p = RunProcess("netsh.exe", create_wcf_command_for_netsh("FilpWifiPowerManager.svc"));
                    p?.WaitForExit(10000);

					p = RunProcess(curPath + "\\ServiceRegister.exe", "install");
					// Waits without a timeout so the service is registered before StartService
					// runs; a hung ServiceRegister hangs the installer.
					p?.WaitForExit();

					// start BRIVERIA Flip Service service		
					Program.StartService("BRIVERIA Flip Service", 10000);

					string tmpMsg = null;
					// Replaces "TargetPath" in the template with the full CheckFlipService.exe
					// path; error text collects in tmpMsg, which is not read afterwards.
					SetAutoRun(curPath + "\\CheckFlipService.exe", "CheckFlipService.xml", "TargetPath", "CheckFlipService", ref tmpMsg);
				}
				else
				{
					string tmpMsg = null;
					DeleteTask("CheckFlipService", ref tmpMsg);

                    try
                    {
                        TransformLib.LibToastInstaller.DeleteToastShortcut();
                    }
                    catch (Exception)
                    {
                    }


					// Remove HID Racer
					Process p = RunProcess(curPath + "\\ServiceRegister.exe", "uninstall");
					p?.WaitForExit();

					// The resets are separated by sleeps of 2, 1 and 1 seconds; an exception in
					// one jumps to the outer catch and skips the rest.
					StaticTools.Tools.SetTouchPad(true, new bool[] { true });
					System.Threading.Thread.Sleep(2000);
					 
                    StaticTools.Tools.SetLightKeyboardWithEvent(true);
					System.Threading.Thread.Sleep(1000);

					StaticTools.Tools.SetGSensor(false);
					System.Threading.Thread.Sleep(1000);

					Console.WriteLine("ServiceRegister uninstall finish");
				}
            }
            catch (Exception ex)
            {
                // Failures from either path land here, and the message says "uninstall" even
                // during install.
                Console.WriteLine("uninstall get error:" + ex.Message);
            }
        }

        /// <summary>
        /// Manually starts a service
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="timeoutMilliseconds">Timeout in milliseconds</param>
        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            // Start and the wait are inside the try, so a missing service or a timeout is silently
            // ignored and the caller cannot tell whether it is running.
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Manually stop a service
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="timeoutMilliseconds">Timeout in milliseconds</param>
        public static void StopService(string serviceName, int timeoutMilliseconds)
        {
            try
            {
                ServiceController service = new ServiceController(serviceName);
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // Stop throws when the service does not exist; the swallow lets install proceed on
                // a first-time run.
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch
            {
            }
        }

        static string GetRootDiskDisplayName(string settingPath)
        {
            string rootDiskName = null;

            XmlDocument xmlSetting = new XmlDocument();
            xmlSetting.Load(settingPath);
            XmlNode nodeRootName = xmlSetting.SelectSingleNode("/Settings/RootDiskName");
            // Load throws for a missing file, and a missing RootDiskName node makes InnerText
            // throw a NullReferenceException.
            rootDiskName = nodeRootName.InnerText;

            return rootDiskName;
        }

        static string GetRootDisk(string settingPath)
        {
            string rootDisk = null;

            XmlDocument xmlSetting = new XmlDocument();
            xmlSetting.Load(settingPath);
            XmlNode nodeRootDisk = xmlSetting.SelectSingleNode("/Settings/RootDisk");
            rootDisk = nodeRootDisk.InnerText;

            return rootDisk;
        }

        /// <summary>
        /// Starts without the shell or a window, and returns null instead of throwing when the
        /// start fails, which is why callers use p?.
        /// </summary>
        static Process RunProcess(string fileName, string arguments)
        {
            Process p = null;
            try
            {
                p = new Process();
                p.StartInfo.FileName = fileName;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
            }
            catch (Exception)
            {
                p = null;
            }
            return p;
        }


        private static string create_wcf_command_for_netsh(string serviceKeyWord)
        {
            string username = (new SecurityIdentifier("S-1-1-0")).Translate(typeof(NTAccount)).ToString();
            string add_cmd = string.Format("http add urlacl url=http://+:80/{0} user=\\{1}", serviceKeyWord, username);

            return add_cmd;
        }

        public static bool SetAutoRun(string filePath, string taskXMLPath, string keyStr, string taskName, ref string errorMessage)
        {
            bool result = false;
            if (System.IO.File.Exists(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, taskXMLPath)))
            {
                try
                {
                    System.IO.StreamReader sr = new System.IO.StreamReader(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, taskXMLPath));
                    string tmpStr = sr.ReadToEnd();
                    // Every occurrence of keyStr is replaced; the template is read from the
                    // application base directory, not from filePath's folder.
                    tmpStr = tmpStr.Replace(keyStr, filePath);

                    using (Microsoft.Win32.TaskScheduler.TaskService ts = new Microsoft.Win32.TaskScheduler.TaskService())
                    {
                        Microsoft.Win32.TaskScheduler.TaskFolder tf = ts.RootFolder;

                        Microsoft.Win32.TaskScheduler.Task lt = null;
                        try
                        {
                            // A running instance is stopped before re-registration; lookup errors
                            // are ignored.
                            lt = tf.Tasks[taskName];
                            if (lt != null)
                            {
                                lt.Stop();
                            }
                        }
                        catch
                        { }

                        // CreateOrUpdate overwrites an existing task, InteractiveToken runs it in
                        // the logged-on user's session, and Run starts it immediately.
                        lt = tf.RegisterTask(taskName, tmpStr, Microsoft.Win32.TaskScheduler.TaskCreation.CreateOrUpdate,
                             null, null, Microsoft.Win32.TaskScheduler.TaskLogonType.InteractiveToken, null);
                        lt.Run();
                    }

                    result = true;
                }
                catch (Exception ee)
                {
                    // Appending with += turns a null errorMessage into just this text.
                    errorMessage += "RegisterTask get error : " + ee.Message;
                }
            }
            else
            {
                errorMessage += taskXMLPath + " not exist!!";
            }
            return result;
        }

        public static bool DeleteTask(string taskName, ref string errorMessage)
        {
            bool result = false;
            try
            {
                using (Microsoft.Win32.TaskScheduler.TaskService ts = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    Microsoft.Win32.TaskScheduler.TaskFolder tf = ts.RootFolder;

                    Microsoft.Win32.TaskScheduler.Task lt = null;
                    try
                    {
                        lt = tf.Tasks[taskName];
                        if (lt != null)
                        {
                            lt.Stop();
                        }
                        // Lookup, stop and delete errors are swallowed here, so the result stays
                        // true even when no such task existed; false comes only from failing to
                        // create the TaskService.
                        tf.DeleteTask(taskName);
                    }
                    catch
                    { }
                }

                result = true;
            }
            catch (Exception ee)
            {
                errorMessage += "DeleteTask get error : " + ee.Message;
            }
            return result;
        }
    }
}
