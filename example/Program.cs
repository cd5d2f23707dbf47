// The start: does the platform's part, and no more, for one command taken from the arguments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ApplicationSuite.Base.Library.Reporting;
using ApplicationSuite.Data.Entities;
using ApplicationSuite.Data.PluginBases;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using FW.Scheduler.Service;
using QME.API;

namespace QME.Data.Plugins.Example
{
    /// <summary>
    /// Checks the argument shape, builds a Windsor container from SvWindsorInstaller plus two
    /// hand-registered data access objects, and runs one command against it. The exit code is 0 on
    /// success, 1 on an error or an unsent mail, and 2 on bad usage.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed to standard error, with exit code 2, whenever the arguments fail the shape check
        /// in Main. The "-" for none is applied only by BuildFilter.
        /// </summary>
        private const string USAGE =
            "usage: run <task> <layout> <filter> <recipients> [--user <name>] [name=value ...]\n" +
            "       save-user <username> [extension]\n" +
            "       delete-user <username>\n" +
            "       filter qme <period> <start> <end> <queues> <agents> <extensions> <classifications> <terminations> [filterByApps]\n" +
            "       filter ivr <period> <start> <end> <services> <behaviours> <outcomes> <refusedReasons> [filterByApps]\n" +
            "       visible <username>\n" +
            "dates are yyyy-MM-dd, lists are comma-separated, - is none";

        public static int Main(string[] args)
        {
            // An empty argument list becomes the empty command, which no alternative below
            // accepts, so it gets the usage text.
            string command = args.Length > 0 ? args[0] : "";
            // && binds tighter than ||, so each line is one alternative that pins the argument
            // count of one command. For example, filter qme needs 10 arguments: the command, qme,
            // period, start, end and five lists, or 11 with filterByApps. filter ivr has four
            // lists, so it takes 9 or 10. args.Length > 1 is tested before args[1] is read.
            bool known = command == "run" && args.Length >= 5
                         || command == "save-user" && (args.Length == 2 || args.Length == 3)
                         || (command == "delete-user" || command == "visible") && args.Length == 2
                         || command == "filter" && args.Length > 1 && (args[1] == "qme" ? args.Length == 10 || args.Length == 11 : args[1] == "ivr" && (args.Length == 9 || args.Length == 10));
            if (!known)
            {
                Console.Error.WriteLine(USAGE);
                return 2;
            }

            // The using disposes the container on every path out, including the returns and the
            // catch inside it.
            using (var container = new WindsorContainer())
            {
                container.Register(Component.For<ISvQueueTargetDao>().ImplementedBy<SvQueueTargetDao>(),
                                   Component.For<ISvQueueDistributionListDao>().ImplementedBy<SvQueueDistributionListDao>());
                container.Install(new SvWindsorInstaller());
                // Any exception from a command, such as a bad date, period or run parameter, is
                // reduced to its message on standard error and exit code 1.
                try
                {
                    switch (command)
                    {
                        case "run":
                            return RunSchedule(container, args);
                        case "filter":
                            Console.WriteLine(BuildFilter(container, args));
                            return 0;
                        case "visible":
                            var report = container.Resolve<QmeReport>();
                            // The user's API is asked for without its cache. The three lines print
                            // what that user may see as filter text, each value quoted so that an
                            // empty result stays visible.
                            var api = QmeApiFactory.GetUserApi(args[1], false);
                            Console.WriteLine("queues: \"{0}\"", report.GetVisibleQueueForUser(api));
                            Console.WriteLine("agents: \"{0}\"", report.GetVisibleAgentsForUser(api, new SvFWUser { username = args[1] }));
                            Console.WriteLine("extensions: \"{0}\"", report.GetVisibleExtentionsForUser(api));
                            return 0;
                        // Only save-user and delete-user reach here, since the shape check admits
                        // no other command. Both go through the users plug-in registered under the
                        // name DataPluginForUsers_Qme.
                        default:
                            var plugin = container.Resolve<ISvDataPlugin<SvFWUser>>("DataPluginForUsers_Qme");
                            // The extension is the optional third argument of save-user and the
                            // empty string otherwise; delete-user never has one.
                            var user = new SvFWUser { username = args[1], user_TelNum = args.Length > 2 ? args[2] : "" };
                            if (command == "delete-user") plugin.Delete(user);
                            else plugin.Update(user);
                            // The plug-in is disposable, so it is handed back to the container
                            // once the change is made.
                            container.Release(plugin);
                            Console.WriteLine("{0}: {1}", command, args[1]);
                            return 0;
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("error: " + e.Message);
                    return 1;
                }
            }
        }

        /// <summary>The scheduler's part: the first task plug-in that accepts the schedule runs it.</summary>
        private static int RunSchedule(WindsorContainer container, string[] args)
        {
            // The task name IvrReport gets the IVR schedule type and any other name gets plain
            // IasSchedule. The next arguments fill the schedule in order, and the subject follows
            // the layout, so layout IvrServiceSummary is mailed as "IvrServiceSummary report".
            var schedule = args[1] == "IvrReport" ? new IvrScheduledReport() : new IasSchedule();
            schedule.TaskName = args[1];
            schedule.Layout = args[2];
            schedule.Filter = args[3];
            schedule.Recipients = args[4];
            schedule.Subject = args[2] + " report";
            // Trailing arguments are either --user with the next argument as its value, or
            // name=value split at the first '='. For example, "a=b=c" sets a to "b=c", and a
            // repeated name keeps its last value. Both "=x" and a --user with nothing after it
            // throw.
            for (int i = 5; i < args.Length; i++)
            {
                int separator = args[i].IndexOf('=');
                if (args[i] == "--user" && i + 1 < args.Length) schedule.UserName = args[++i];
                else if (separator > 0) schedule.Parameters[args[i].Substring(0, separator)] = args[i].Substring(separator + 1);
                else throw new ArgumentException("not a report parameter: " + args[i]);
            }

            // Plug-ins are tried in the order the container returns them, and only the first whose
            // CanExecute accepts the schedule runs.
            var plugin = container.ResolveAll<ITaskPlugin>().FirstOrDefault(p => p.CanExecute(schedule));
            if (plugin == null) throw new ArgumentException("no task plug-in accepts the task " + args[1]);
            bool sent = plugin.Execute(schedule);
            // A null ReportFile, which the schedule uses for a run without rows, is printed as
            // none.
            Console.WriteLine("report file: " + (schedule.ReportFile ?? "none (no rows)"));
            Console.WriteLine("mail sent: " + (sent ? "yes" : "no"));
            return sent ? 0 : 1;
        }

        private static string BuildFilter(WindsorContainer container, string[] args)
        {
            // Enum.Parse is case-sensitive here and throws on a name not in ReportDateTimePeriods,
            // which Main turns into exit code 1.
            var period = (ReportDateTimePeriods)Enum.Parse(typeof(ReportDateTimePeriods), args[2]);
            // "-" means none in every field: a date becomes DateTime.MinValue, text becomes null
            // and a list becomes empty. Otherwise a date must be exactly yyyy-MM-dd, such as
            // 2026-12-01. Lists split on commas without trimming, so "Main,Sales line" gives Main
            // and Sales line.
            Func<string, DateTime> date = a => a == "-" ? DateTime.MinValue : DateTime.ParseExact(a, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            Func<string, string> text = a => a == "-" ? null : a;
            Func<string, IList<string>> list = a => a == "-" ? new List<string>() : a.Split(',').ToList();

            // The queue report takes its five selections as raw comma-separated text, while the
            // IVR report takes them as lists. ElementAtOrDefault yields null when the optional
            // filterByApps is left off.
            return args[1] == "qme"
                ? container.Resolve<QmeReport>().BuildFilterPart(period, date(args[3]), date(args[4]), text(args[5]), text(args[6]), text(args[7]), text(args[8]), text(args[9]), args.ElementAtOrDefault(10))
                : container.Resolve<IvrReport>().BuildFilterPart(period, date(args[3]), date(args[4]), list(args[5]), list(args[6]), list(args[7]), list(args[8]), args.ElementAtOrDefault(9));
        }
    }
}
