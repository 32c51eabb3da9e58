/*
 * Starts the kiosk application. The App constructor configures log4net from the application config
 * and writes a banner of assembly facts. It then loads the module named by the customGuiDllPath
 * setting and initialises it with a CustomGUIInterface that holds a hidden Window1. AppInfo
 * supplies the banner's version and build time and can be read without the WPF application object.
 * Every start-up failure is caught and logged, so the application object is still created when
 * module loading fails.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;

namespace GARVIDEX.TSV
{

    public partial class App : System.Windows.Application
    {

        public CustomGUIInterface CustomInterface;


        public App()
        {
            // Any exception skips the remaining steps; if it comes before the interface is built
            // at the assignment below, CustomInterface stays null.
            try
            {
                // Configuration comes first so the banner and every later message reach the
                // configured appenders.
                log4net.Config.XmlConfigurator.Configure();
                LogHeader();
                string fileName = ConfigurationManager.AppSettings["customGuiDllPath"];
                Log.Info("Custom GUI DLL: " + fileName);
                var window1 = new Window1();
                // The window is created and hidden before the module receives it, so it stays out
                // of sight until the module shows it.
                window1.Hide();
                CustomInterface = new CustomGUIInterface {ConfigWindow = window1};
                ModuleManagement.Module module = ModuleManagement.ModuleManager.GetInstance(fileName, Log);
                module.Init(CustomInterface);
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception [" + ex.Message + "]", ex);
            }
        }

        /// <summary>
        /// Each attribute-based value falls back to an empty string when its attribute is absent,
        /// so the banner always prints in full.
        /// </summary>
        private void LogHeader()
        {
            Log.Info("================================================================================");
            Log.Info(String.Format("{0} {1} ({2})", Title, Description, CompanyName));
            Log.Info("Built        : " + AppInfo.RetrieveLinkerTimestamp());
            Log.Info("File Version : " + FileVersion);
            Log.Info("Version      : " + AppInfo.AssemblyVersion);
            Log.Info("Copyright    : " + CopyrightHolder);
            Log.Info("Working Dir  : " + Directory.GetCurrentDirectory());
            Log.Info("================================================================================");
        }

        private static string FileVersion
        {
            get
            {
                var callingAssembly = Assembly.GetExecutingAssembly();
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(callingAssembly.Location);
                return fileVersionInfo.FileVersion;
            }
        }

        /// <summary>
        /// The machine's serial number, as the web services know it.
        /// </summary>
        public static string DeviceId
        {
            get { return DatabaseComponents.MachineSettingsMgr.MachineSerialNumber; }
        }

        private static string Title
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title.Length > 0) return titleAttribute.Title;
                }
                // Used when there is no title attribute or its title is empty: the assembly's file
                // name without extension.
                return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        private static string Description
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                return (0 == attributes.Length) ? "" : ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        private static string CopyrightHolder
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                return (0 == attributes.Length) ? "" : ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        private static string CompanyName
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                return (0 == attributes.Length) ? "" : ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }

        /// <summary>
        /// As a static field it is initialised before the constructor body runs, so App() can log
        /// from its first step.
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    }

    /// <summary>
    /// The version facts that TSVMgr reports; apart from App, so they are read without loading WPF.
    /// </summary>
    public static class AppInfo
    {
        public static Version AssemblyVersion
        {
            // GetCallingAssembly names whichever assembly calls this getter; called from
            // LogHeader, that is this assembly.
            get { return Assembly.GetCallingAssembly().GetName().Version; }
        }

        public static string ProductName
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                return (0 == attributes.Length) ? "" : ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public static DateTime RetrieveLinkerTimestamp()
        {
            string filePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            return RetrieveLinkerTimestamp(filePath);
        }

        public static DateTime RetrieveLinkerTimestamp(string pathName)
        {
            string filePath = pathName;
            // In a PE file the offset of the PE header is stored at byte 60, and the linker
            // timestamp lies 8 bytes into that header.
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;
            byte[] b = new byte[2048];
            System.IO.Stream s = null;

            try
            {
                s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // Only the first 2048 bytes are read, so the PE header must lie within them or the
                // reads below fail.
                s.Read(b, 0, 2048);
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }

            int i = System.BitConverter.ToInt32(b, c_PeHeaderOffset);
            // The linker stores this as whole seconds since 1970, UTC.
            int secondsSince1970 = System.BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            dt = dt.AddSeconds(secondsSince1970);
            // Only the whole-hour part of the local UTC offset is added, so at +05:30 the time
            // moves 5 hours, not 5.5.
            dt = dt.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(dt).Hours);
            return dt;
        }
    }
}
