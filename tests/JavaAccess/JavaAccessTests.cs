/*
 * Checks JabObject, JavaHookImpl and the JavaHookAgent process against one fixed accessibility
 * tree, which the static constructor writes to a temp file and names in JAVAHOOK_TREE. The
 * JabObject tests hit-test screen points and compare JPaths, role names and a dump of the tree.
 * The JavaHookImpl test walks the tree by child index and uses its text, selection and table
 * calls. The agent test models the named events as POSIX named semaphores reached through libc. It
 * watches them to see the process report that it started, and then sends the request that makes it
 * quit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DorbeTo.Hook;
using JABAgent;
using Xunit;

namespace DorbeTo.Tests.JavaAccess
{
    /// <summary>
    /// JABAgent の JabObject と JavaHookImpl をプロセス内で、JavaHookAgent.exe を呼び出し元と同じく起動して試す。
    /// Java のウィンドウは JavaHookNative の代役が読む木 (JAVAHOOK_TREE) で、ウィンドウは user32 の代役の 1 つだけ。
    /// </summary>
    public class JavaAccessTests
    {
        // 1 行 1 オブジェクト、深さはタブ: role,name,x,y,width,height,states
        private static readonly string[] Tree =
        {
            "frame,Main,0,0,400,400,enabled,visible,showing",
            "\tpanel,,0,0,400,100",
            "\t\tpush button,OK,10,10,80,30,enabled,visible",
            "\t\tpush button,OK,100,10,80,30,enabled,visible",
            "\tlist,Fruits,0,100,200,100",
            "\t\tlist item,Apple,0,100,200,20",
            "\t\tlist item,Banana,0,120,200,20",
            "\tpage tab list,Tabs,200,100,200,100",
            "\t\tpage tab,First,200,100,100,20",
            "\t\tpage tab,Second,300,100,100,20",
            "\tpanel,,0,200,200,100",
            "\t\ttext,Input,10,210,180,30,enabled,editable",
            "\ttable,Grid,200,200,200,100",
            "\t\trow,,200,200,200,20",
            "\t\t\tlabel,A1,200,200,100,20",
            "\t\t\tlabel,B1,300,200,100,20",
            "\t\trow,,200,220,200,20",
            "\t\t\tlabel,A2,200,220,100,20",
            "\t\t\tlabel,B2,300,220,100,20",
            "\tpanel,Form,200,300,200,100",
            "\t\ttext,Name,210,310,180,30,enabled,editable",
        };

        /// <summary>
        /// Naming the file by process id gives each test process its own tree file.
        /// </summary>
        static JavaAccessTests()
        {
            // 代役は最初の呼び出しで一度だけ木を読む
            string file = Path.Combine(Path.GetTempPath(), "javahook-tree-" + Process.GetCurrentProcess().Id + ".txt");
            File.WriteAllLines(file, Tree);
            Environment.SetEnvironmentVariable("JAVAHOOK_TREE", file);
        }

        // 座標、JPath、ロール名
        private static readonly (int X, int Y, string JPath, string Role)[] Points =
        {
            (5, 50, "/frame,Main/panel,,0", "panel"),
            (20, 20, "/frame,Main/panel,,0/push button,OK,0", "push button"),
            (110, 20, "/frame,Main/panel,,0/push button,OK,1", "push button"),
            (10, 125, "/frame,Main/list,Fruits,1", "list"),
            (310, 110, "/frame,Main/page tab list,Tabs,2", "page tab list"),
            (20, 220, "/frame,Main/panel,,3/text,Input,0", "text"),
            // 同じロールで名前の違う兄弟と別ロールの兄弟がある親は、ロールと名前で表す
            (220, 320, "/frame,Main/panel,Form/text,Name,0", "text"),
            (-5, 10, "", ""),
        };

        [Fact]
        public void JabObjectGivesTheJPathOfTheObjectAtAPoint()
        {
            var jab = new JabObject();
            foreach (var p in Points)
            {
                // The number ending a step is the object's index in its parent; e.g. panel,,3 is
                // the frame's fourth child, after panel, list and page tab list. The point (-5,10)
                // lies outside the frame and yields an empty string.
                Assert.Equal(p.JPath, jab.DisplayIdentificationInformationAt(p.X, p.Y, true));
            }
            // (100,350) is inside the frame but outside every child's rectangle (the last panel
            // starts at x=200, the one before ends at y=300), so the hit stops at the frame
            // itself.
            Assert.Equal("/frame,Main", jab.DisplayIdentificationInformationAt(100, 350, true));
        }

        [Fact]
        public void JabObjectGivesTheRoleNameOfTheObjectAtAPoint()
        {
            var jab = new JabObject();
            foreach (var p in Points)
            {
                // The false flag asks for only the role name of the same hit.
                Assert.Equal(p.Role, jab.DisplayIdentificationInformationAt(p.X, p.Y, false));
            }
        }

        [Fact]
        public void JabObjectDumpsTheTreeOfTheWindowLastPointedAt()
        {
            var jab = new JabObject();
            // Pointing at a button first is what gives the JabObject a window handle to dump.
            jab.DisplayIdentificationInformationAt(20, 20, true);
            Assert.NotEqual(IntPtr.Zero, jab.GetwHnd());
            string file = Path.GetTempFileName();
            try
            {
                jab.WriteDumpFile(file);
                // 期待値: 木の各行の role,name に親の中での番号 (最上位は -1)
                var index = new int[8];
                var expected = Tree.Select(line =>
                {
                    int depth = line.Length - line.TrimStart('\t').Length;
                    // Resets the counter for this line's own children; e.g. the second row resets
                    // index[3], so its labels A2 and B2 get 0 and 1 again.
                    index[depth + 1] = 0;
                    string[] fields = line.Split(',');
                    // Split keeps empty fields, so a nameless panel gives "panel,,0"; the first
                    // line gives "frame,Main,-1".
                    return fields[0] + "," + fields[1] + "," + (depth == 0 ? -1 : index[depth]++);
                });
                Assert.Equal(expected, File.ReadAllLines(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void JavaHookImplServesTheTreeTextSelectionAndTable()
        {
            IJavaHook hook = new JavaHookImpl();
            Assert.True(hook.Start());
            long top = hook.GetAccessibleContextFromHWND(new IntPtr(1));
            AccessibleContextInfo info = hook.GetAccessibleContextInfo(top);
            // Six children: the frame's direct children in Tree are panel, list, page tab list,
            // panel, table and panel.
            Assert.Equal(("frame", "Main", -1, 6, 400, 400), (info.RoleEnUS, info.Name, info.IndexInParent, info.ChildrenCount, info.Width, info.Height));
            Assert.True(info.IsVisible && info.IsEnabled && !info.IsChecked);

            // Child 3 of the frame is the second unnamed panel, and its child 0 is the Input text
            // field.
            long text = hook.GetAccessibleChildFromContext(hook.GetAccessibleChildFromContext(top, 3), 0);
            Assert.Equal("text", hook.GetAccessibleContextInfo(text).RoleEnUS);
            Assert.True(hook.SetTextContents(text, "こんにちは Java"));
            Assert.Equal("こんにちは Java", hook.GetText(text));

            long list = hook.GetAccessibleChildFromContext(top, 1);
            // Selects child 1 of the Fruits list, which is Banana; the test then reads it back and
            // clears the selection.
            Assert.True(hook.AddAccessibleSelectionFromContext(list, 1));
            Assert.Equal(1, hook.GetAccessibleSelectionCountFromContext(list));
            Assert.Equal("Banana", hook.GetAccessibleContextInfo(hook.GetAccessibleSelectionFromContext(list, 0)).Name);
            Assert.True(hook.ClearAccessibleSelectionFromContext(list));
            Assert.Equal(0, hook.GetAccessibleSelectionCountFromContext(list));

            long table = hook.GetAccessibleChildFromContext(top, 4);
            // Two rows of two label cells each; row 1, column 0 is A2.
            Assert.Equal((2, 2), (hook.GetAccessibleTableRowCount(table), hook.GetAccessibleTableColumnCount(table)));
            Assert.Equal("A2", hook.GetAccessibleContextInfo(hook.GetAccessibleTableCellInfo(table, 1, 0)).Name);
        }

        [DllImport("libc")]
        private static extern IntPtr sem_open(string name, int oflag, uint mode, uint value);

        [DllImport("libc")]
        private static extern int sem_getvalue(IntPtr sem, out int value);

        [DllImport("libc")]
        private static extern int sem_post(IntPtr sem);

        [DllImport("libc")]
        private static extern int sem_close(IntPtr sem);

        [DllImport("libc")]
        private static extern int sem_unlink(string name);

        /// <summary>
        /// A count above zero stands for a signaled event; a failing sem_getvalue counts as not
        /// set.
        /// </summary>
        private static bool IsSet(IntPtr sem) => sem_getvalue(sem, out int value) == 0 && value > 0;

        [Fact]
        public void JavaHookAgentSignalsInitializedAndQuitsOnRequest()
        {
            // 代役の kernel32 の名前付きイベントは POSIX 名前付きセマフォ "/" + 名前 (値 1 がシグナル状態)
            string[] names = { Win32Event.QUIT_REQUEST_EVENT_NAME, Win32Event.INITIALIZED_EVENT_NAME, Win32Event.ERROR_SIGNAL_EVENT_NAME };
            // Unlinking first removes semaphores left by an earlier run, so each one is created
            // fresh with count 0 (unsignaled) and mode 0600.
            var events = names.Select(name =>
            {
                sem_unlink("/" + name);
                return sem_open("/" + name, 0x40 /* O_CREAT */, Convert.ToUInt32("600", 8), 0);
            }).ToArray();
            Process agent = null;
            try
            {
                agent = Programs.Start("JavaHookAgent.exe");
                var watch = Stopwatch.StartNew();
                // Polls every 100 ms for the initialized event and stops early if the agent dies
                // or a minute passes.
                while (!IsSet(events[1]) && !agent.HasExited && watch.Elapsed < TimeSpan.FromSeconds(60))
                {
                    System.Threading.Thread.Sleep(100);
                }
                // If the agent has exited, its stderr becomes the failure message.
                Assert.True(IsSet(events[1]), agent.HasExited ? agent.StandardError.ReadToEnd() : "timed out");
                Assert.False(IsSet(events[2]));
                Assert.False(agent.HasExited);

                // Posting the quit semaphore is the request to exit, and the agent must end within
                // 30 seconds.
                Assert.Equal(0, sem_post(events[0]));
                Assert.True(agent.WaitForExit(30000));
            }
            finally
            {
                // Kills an agent still running after a failed assertion, then closes and unlinks
                // every semaphore so the next run starts clean.
                if (agent != null && !agent.HasExited)
                {
                    agent.Kill();
                }
                agent?.Dispose();
                for (int i = 0; i < names.Length; i++)
                {
                    sem_close(events[i]);
                    sem_unlink("/" + names[i]);
                }
            }
        }
    }
}
