/*
 * Keeps one launcher per session: a named mutex picks the owner, and any later launch only signals
 * a named auto-reset event and exits. The owner applies an optional "--lang ro" or "--lang en"
 * culture, runs the form, and answers each signal from a thread-pool wait by marshalling restore,
 * activate and recheck onto the UI thread.
 */
namespace BriveTor.App;

using System.Globalization;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
	private const string InstanceName = "Local\\BriveTor";
	private const string ShowEventName = "Local\\BriveTor.Show";

	[STAThread]
	private static void Main(string[] args)
	{
		int lang = Array.IndexOf(args, "--lang");
		if(lang >= 0 && lang + 1 < args.Length && args[lang + 1] is "ro" or "en")
		{
			CultureInfo culture = new CultureInfo(args[lang + 1] == "ro" ? "ro-RO" : "en-GB");
			CultureInfo.CurrentUICulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;
		}
		LauncherConfig config = LauncherConfig.FromCommandLine(args);
		using Mutex instance = new Mutex(true, InstanceName, out bool owned);
		using EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
		// A just-updated launch waits up to 15 seconds for the old instance to let go of the
		// mutex; otherwise a non-owner signals the owner and quits.
		if(!owned && (!config.JustUpdated || !Acquire(instance)))
		{
			show.Set();
			return;
		}
		try
		{
			ApplicationConfiguration.Initialize();
			using LauncherForm form = new LauncherForm(config);
			RegisteredWaitHandle wait = ThreadPool.RegisterWaitForSingleObject(show, (_, _) =>
			{
				if(form.IsHandleCreated && !form.IsDisposed)
					form.BeginInvoke(new Action(() =>
					{
						if(form.WindowState == FormWindowState.Minimized)
							form.WindowState = FormWindowState.Normal;
						form.Activate();
						form.RecheckIfStale();
					}));
			}, null, -1, false);
			Application.Run(form);
			wait.Unregister(null);
		}
		finally
		{
			instance.ReleaseMutex();
		}
	}

	private static bool Acquire(Mutex instance)
	{
		try
		{
			return instance.WaitOne(TimeSpan.FromSeconds(15));
		}
		catch(AbandonedMutexException)
		{
			// An abandoned mutex still passes ownership to this thread, so it counts as acquired.
			return true;
		}
	}
}
