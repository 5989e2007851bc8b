/*
 * Runs smail.exe as an MSBuild ToolTask to send mail, turning the task's parameters into the
 * tool's command line. GenerateFullPathToTool finds the executable first, then
 * GenerateCommandLineCommands builds the switches from the properties MSBuild has set. The task
 * parameters can only be written from outside and are read only here. GetWorkingDirectory and
 * StandardOutputLoggingImportance adjust how the tool runs and how its output is logged.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace SMail4Task
{
    public class SMail : ToolTask
    {
        protected override string ToolName
        {
            get { return "smail.exe"; }
        }

        /// <summary>
        /// Looks in this order: the SMAIL4_HOME property of the project that contains the task,
        /// then the SMAIL4_HOME environment variable, then each PATH directory. If nothing matches,
        /// the bare tool name is returned.
        /// </summary>
        protected override string GenerateFullPathToTool()
        {
            string path = ToolName;

            try
            {
                // プロパティを取得する
                Project project = new Project(BuildEngine.ProjectFileOfTaskNode);
                string pathSmail = project.GetPropertyValue("SMAIL4_HOME");
                // The project was loaded into the global collection only to read one property, so
                // it is unloaded right away.
                ProjectCollection.GlobalProjectCollection.UnloadProject(project);
                if (string.IsNullOrEmpty(pathSmail))
                {
                    // 環境変数を取得する
                    pathSmail = Environment.GetEnvironmentVariable("SMAIL4_HOME");
                }
                if (!string.IsNullOrEmpty(pathSmail))
                {
                    path = Path.Combine(pathSmail, ToolName);
                }
                else
                {
                    // The first PATH entry holding smail.exe wins, and the loop stops there.
                    string[] paths = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator);
                    foreach (string p in paths)
                    {
                        string pf = Path.Combine(p, ToolName);
                        if (System.IO.File.Exists(pf))
                        {
                            path = pf;
                            break;
                        }
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Only Win32Exception is caught: an error naming both ways to set SMAIL4_HOME and
                // the PATH option is logged, then the exception is rethrown.
                Log.LogError(ToolName + " を検索する際にエラーが発生しました。プロパティ SMAIL4_HOME または環境変数 SMAIL4_HOME にSMAILのコピー先フォルダを指定するか、 " + ToolName + " のあるフォルダを環境変数 PATH に追加してください。");
                throw e;
            }
            return path;
        }

        protected override string GenerateCommandLineCommands()
        {
            CommandLineBuilder builder = new CommandLineBuilder();

            if (Debug)
            {
                builder.AppendSwitch("-d");
            }
            if (NtTzAdjustment)
            {
                builder.AppendSwitch("-t");
            }
            if (Information)
            {
                builder.AppendSwitch("-i");
            }
            if (Silent)
            {
                builder.AppendSwitch("-S");
            }
            // Values outside 1..9, including the default 0, leave out the switch, so Priority=5
            // gives "-p 5" and Priority=0 gives nothing.
            if (1 <= Priority && Priority <= 9)
            {
                builder.AppendSwitchIfNotNull("-p", Priority.ToString());
            }
            if (Ssl)
            {
                builder.AppendSwitch("-L");
            }
            if (StartTls)
            {
                builder.AppendSwitch("-l");
            }
            // "auto" in any letter case becomes a bare -m with no value. Any other value is passed
            // after -m, and null leaves the switch out.
            if (string.Compare(MessageId, "auto", true) == 0)
            {
                builder.AppendSwitch("-m");
            }
            else
            {
                builder.AppendSwitchIfNotNull("-m", MessageId);
            }
            builder.AppendSwitchIfNotNull("-h", Server);
            builder.AppendSwitchIfNotNull("-f", From);
            // Same rule as MessageId: "auto" gives a bare -r, otherwise the address is appended
            // when not null.
            if (string.Compare(ReplyTo, "auto", true) == 0)
            {
                builder.AppendSwitch("-r");
            }
            else
            {
                builder.AppendSwitchIfNotNull("-r", ReplyTo);
            }
            builder.AppendSwitchIfNotNull("-s", Subject);
            builder.AppendSwitchIfNotNull("-F", File);
            builder.AppendSwitchIfNotNull("-T", Text);
            // All attachment item specs go into one comma-joined argument, e.g. a.txt and b.txt
            // give "-a a.txt,b.txt".
            builder.AppendSwitchIfNotNull("-a", Attachments, ",");
            // Recipients come last, as a single comma-joined argument with no switch, e.g. x@a and
            // y@b give "x@a,y@b".
            builder.AppendFileNameIfNotNull(string.Join(",", ToStringArray(To)));

            return builder.ToString();
        }


        protected override string GetWorkingDirectory()
        {
            // A blank or whitespace-only value counts as unset and falls back to the base
            // directory.
            if (!string.IsNullOrWhiteSpace(WorkingDirectory))
            {
                return WorkingDirectory;
            }
            return base.GetWorkingDirectory();
        }


        /// <summary>
        /// The tool's standard output is logged at Normal importance.
        /// </summary>
        protected override MessageImportance StandardOutputLoggingImportance
        {
            get
            {
                return MessageImportance.Normal;
            }
        }

        /// <summary>
        /// Collects each item's ItemSpec in input order.
        /// </summary>
        internal string[] ToStringArray(ITaskItem[] items)
        {
            ArrayList al = new ArrayList();
            foreach(ITaskItem i in items)
            {
                al.Add(i.ItemSpec);
            }
            return (string[])(al.ToArray(typeof(string)));
        }

        /// <summary>
        /// Each parameter has a public setter and a private getter: MSBuild assigns it and only
        /// this class reads it.
        /// </summary>
        public ITaskItem[] Attachments
        {
            private get;
            set;
        }

        public bool Debug
        {
            private get;
            set;
        }

        public string File
        {
            private get;
            set;
        }

        public string From
        {
            private get;
            set;
        }

        public bool Information
        {
            private get;
            set;
        }

        public string MessageId
        {
            private get;
            set;
        }

        public bool NtTzAdjustment
        {
            private get;
            set;
        }

        public int Priority
        {
            private get;
            set;
        }

        public string ReplyTo
        {
            private get;
            set;
        }

        /// <summary>
        /// Server is required because the -h host is always meant to be supplied.
        /// </summary>
        [Required]
        public string Server
        {
            private get;
            set;
        }

        public bool Silent
        {
            private get;
            set;
        }

        public bool Ssl
        {
            private get;
            set;
        }

        public bool StartTls
        {
            private get;
            set;
        }

        public string Subject
        {
            private get;
            set;
        }

        public string Text
        {
            private get;
            set;
        }

        [Required]
        public ITaskItem[] To
        {
            private get;
            set;
        }

        public string WorkingDirectory
        {
            private get;
            set;
        }

    }
}
