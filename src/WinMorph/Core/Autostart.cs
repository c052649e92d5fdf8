// WinMorph v6 – Start of the design shell at sign-in.
//
// A Task Scheduler task "WinMorph Shell" starts "<exe>" --shell when the
// current user signs in (besides the Run value, whichever is first wins the
// shell mutex). Late-bound Schedule.Service, as History.Make does for the
// shortcuts: no process per query, so Exists stays cheap for the Changes page.

using System;
using System.Reflection;
using System.Security;
using System.Security.Principal;

namespace WinMorph.Core
{
    internal static class Autostart
    {
        const string TaskName = "WinMorph Shell";
        const int TASK_CREATE_OR_UPDATE = 6, TASK_LOGON_INTERACTIVE_TOKEN = 3;

        static object Call(object o, string name, params object?[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args)!;
        }
        static object Get(object o, string name, params object?[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, args)!;
        }

        /// <summary>The root folder of the task library.</summary>
        static object Root()
        {
            var type = Type.GetTypeFromProgID("Schedule.Service", true)!;
            var service = Activator.CreateInstance(type)!;
            Call(service, "Connect");
            return Call(service, "GetFolder", "\\");
        }

        static object? Task()
        {
            try { return Call(Root(), "GetTask", TaskName); }
            catch { return null; }
        }

        public static bool Exists => Task() != null;

        /// <summary>Creates the task, or leaves it as it is when it already starts this exe.</summary>
        public static void Register(string exe)
        {
            var task = Task();
            if (task != null)
            {
                try
                {
                    var action = Get(Get(Get(task, "Definition"), "Actions"), "Item", 1);
                    if (string.Equals(Get(action, "Path") as string, exe, StringComparison.OrdinalIgnoreCase)
                        && Get(action, "Arguments") as string == "--shell") return;
                }
                catch { }
            }
            string user = SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
            // only this user's sign-in: a trigger for any user would need administrator rights.
            // Priority 4 = normal; the task default (7) would run the taskbar below normal.
            string xml =
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
                "<RegistrationInfo><Description>" + (Loc.De ? "WinMorph-Design-Shell" : "WinMorph design shell") + "</Description></RegistrationInfo>" +
                "<Triggers><LogonTrigger><Enabled>true</Enabled><UserId>" + user + "</UserId></LogonTrigger></Triggers>" +
                "<Principals><Principal id=\"Author\"><UserId>" + user + "</UserId>" +
                "<LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>" +
                "<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>" +
                "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>" +
                "<ExecutionTimeLimit>PT0S</ExecutionTimeLimit><Priority>4</Priority><Enabled>true</Enabled></Settings>" +
                "<Actions Context=\"Author\"><Exec><Command>" + SecurityElement.Escape(exe) + "</Command>" +
                "<Arguments>--shell</Arguments></Exec></Actions>" +
                "</Task>";
            Call(Root(), "RegisterTask", TaskName, xml, TASK_CREATE_OR_UPDATE, null, null, TASK_LOGON_INTERACTIVE_TOKEN, null);
        }

        public static void Remove()
        {
            if (Task() == null) return;
            Call(Root(), "DeleteTask", TaskName, 0);
        }
    }
}
