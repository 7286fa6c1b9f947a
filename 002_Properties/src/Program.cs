/*
 * Runs the web server as a tray application. It binds port 4000 on each address the local host
 * name resolves to and on loopback, loads the accounts, registers the page handlers, and then runs
 * a message loop that shows only a tray icon. Users are loaded and sources added before Start, so
 * the first requests already find accounts and handlers. The tray menu lists the bound endpoints
 * as disabled entries and offers Exit, which ends Application.Run so that the server is stopped
 * and disposed.
 */
using System;
using System.Windows.Forms;
using System.Net;

using NorvaVio.Server;
using NorvaVio.Server.Sources;

namespace SystemBrowser
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            NotifyIcon notifyIcon = new NotifyIcon();
            notifyIcon.Text = "SystemBrowser";
            notifyIcon.Icon = System.Drawing.SystemIcons.Information;

            notifyIcon.ContextMenu = new ContextMenu();
            AddDisabledMenuItem(notifyIcon, "::: SystemBrowser :::");
            AddDisabledMenuItem(notifyIcon, "-");

            WelvoNix server = new WelvoNix();

            // Register all local IP addresses of the device at TCP port 4000.
            IPAddress[] addresses = Dns.GetHostAddresses("");
            // Dns.GetHostAddresses with an empty name returns the local host's own addresses, and
            // each one gets an endpoint and a menu line.
            foreach (IPAddress ipAddress in addresses)
            {
                server.AddEndPoint(new IPEndPoint(ipAddress, 4000));
                AddDisabledMenuItem(notifyIcon, ipAddress.ToString() + ":4000");
            }

            // Register the loopback interface (127.0.0.1) at TCP port 4000.
            server.AddEndPoint(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 4000));
            AddDisabledMenuItem(notifyIcon, "127.0.0.1:4000");

            // Load user accounts.
            Login.LoadUsers("../users.xml");

            // Add web addresses and files to the public file system.
            AddSources(server);

            // Start the server.
            server.Start();

            // The separator and the Exit item come after the endpoint lines, so Exit sits at the
            // bottom of the menu.
            AddDisabledMenuItem(notifyIcon, "-");
            notifyIcon.ContextMenu.MenuItems.Add(new MenuItem("Exit", new EventHandler(OnExit)));
            notifyIcon.Visible = true;
            // Application.Run without a form blocks until OnExit calls Application.Exit. The
            // cleanup below then runs on this thread.
            Application.Run();

            server.Stop();
            server.Dispose();
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }

        private static void OnExit(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Disabled items show information in the menu without reacting to clicks.
        /// </summary>
        private static void AddDisabledMenuItem(NotifyIcon notifyIcon, string item)
        {
            MenuItem menuItem = new MenuItem(item);
            menuItem.Enabled = false;
            notifyIcon.ContextMenu.MenuItems.Add(menuItem);
        }

        /// <summary>
        /// Maps URL paths to handlers. The entries under sec are the ones meant to sit behind the
        /// validator set on that node below.
        /// </summary>
        public static void AddSources(WelvoNix server)
        {
            // public access
            server.fileSystem.AddSource("index.html", new GetSourceCallback(FileSource.GetSource), "../pages/index.html");
            server.fileSystem.AddSource("dologin.html", new GetSourceCallback(Login.GetDoLogin), null);

            // secured access
            server.fileSystem.AddSource("sec/index.html", new GetSourceCallback(Login.GetWelcomePage), null);
            server.fileSystem.AddSource("sec/test.html", new GetSourceCallback(FileSource.GetSource), "../pages/sec/test.html");
            server.fileSystem.AddSource("sec/diskexplorer.html", new GetSourceCallback(DiskExplorer.GetDiskExplorer), null);
            server.fileSystem.AddSource("sec/geticon", new GetSourceCallback(DiskExplorer.GetIcon), null);
            server.fileSystem.AddSource("sec/getfile", new GetSourceCallback(DiskExplorer.GetFile), null);
            server.fileSystem.AddSource("sec/sysinformation.html", new GetSourceCallback(SystemInformation.GetSystemInformation), null);
            server.fileSystem.GetNode("sec").SetSecurityValidator(new SecurityValidatorDelegate(Login.SecurityValidator), null, new GetSourceCallback(InternalRedirectSource.GetSource), "/index.html");
        }
    }
}
