/*
 * Reads Java user interface elements through the Access Bridge calls on JavaHook and turns them
 * into text: a slash-separated path or a role name for the element at a screen point, or an
 * indented dump of a window's whole element tree. DisplayIdentificationInformationAt records the
 * window under the point in TargetWnd, and WriteDumpFile later dumps the tree of that same window,
 * so a dump reflects the last point queried. Each accessible context handle opened here is
 * released in a finally block once it is done with, and a handle passed in by a caller stays that
 * caller's to release. CreateJPath walks from an element up through its parents, recursing once
 * per level and placing each level's segment in front of the part already built.
 */
using System;
using System.IO;
using static JPathCapture.GenericClass;
using DorbeTo.Hook;

namespace JPathCapture
{
    class JABAccessClass
    {
        /// <summary>
        /// Holds the window under the last point given to DisplayIdentificationInformationAt, even
        /// when that window has no Java context; JabObject.ClearwHnd resets it to zero.
        /// </summary>
        public static IntPtr TargetWnd { get; set; } = IntPtr.Zero;

        // Access Bridgeを利用して指定した座標の追加情報文字列をすべて表示する
        // 用途 : 取得方法を限定する（対象の大きい/小さいを判定しない）
        public static string DisplayIdentificationInformationAt(int x, int y, bool bJPathFormat = true)
        {
            string name = string.Empty;
            IntPtr ptrTarget = NativeMethods.WindowFromPoint(new System.Drawing.Point(x, y));
            if (ptrTarget != IntPtr.Zero)
            {
                TargetWnd = ptrTarget;
                long acTopLevel = 0;
                try
                {
                    acTopLevel = JavaHook.GetAccessibleContextFromHWND(TargetWnd);
                    if (acTopLevel != 0)
                    {
                        long ac = 0;
                        try
                        {
                            // Any exception from here on is swallowed by the empty catch, which
                            // leaves name empty unless a result was already assigned; the handles
                            // are still released.
                            JavaHook.GetAccessibleContextAt(acTopLevel, x, y, out ac);
                            AccessibleContextInfo aci = JavaHook.GetAccessibleContextInfo(ac);
                            // Nothing was found at the point, so the top-level context's first
                            // child is tried instead and kept only if its role is list item. A
                            // child that is not kept is released here, while a kept child is
                            // released through ac in the finally below.
                            if (ac == 0)
                            {
                                long childac = JavaHook.GetAccessibleChildFromContext(acTopLevel, 0);
                                AccessibleContextInfo childaci = JavaHook.GetAccessibleContextInfo(childac);
                                if (childaci.RoleEnUS == "list item")
                                {
                                    ac = childac;
                                    aci = childaci;
                                }
                                else if (childac != 0)
                                {
                                    JavaHook.ReleaseJavaObject(childac);
                                }
                            }

                            if (bJPathFormat)
                            {
                                name = GetJPath(ac, aci);
                            }
                            else
                            {
                                name = GetRoleName(ac, aci);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            if (ac != 0)
                            {
                                JavaHook.ReleaseJavaObject(ac);
                            }
                        }
                    }
                }
                finally
                {
                    if (acTopLevel != 0)
                    {
                        JavaHook.ReleaseJavaObject(acTopLevel);
                    }
                }
            }
            else
            {
                // Both formats return an empty string when no window is under the point.
                if (bJPathFormat)
                {
                    return string.Empty;
                }
            }

            return name;
        }

        public static void WriteDumpFile(string fileName)
        {
            // The file is created or overwritten before the window is checked, so a window without
            // a Java context leaves an empty file.
            using (StreamWriter sw = new StreamWriter(fileName))
            {
                long acTopLevel = 0;
                try
                {
                    acTopLevel = JavaHook.GetAccessibleContextFromHWND(TargetWnd);

                    if (acTopLevel != 0)
                    {
                        DumpFromJPath(sw, acTopLevel, 0);

                    }
                }
                finally
                {
                    if (acTopLevel != 0)
                    {
                        JavaHook.ReleaseJavaObject(acTopLevel);
                    }
                }
            }


        }

        public static void StartHoldingMouseImage()
        {
            // With no move flag and zero offsets, the press lands at the current cursor position;
            // ReleaseHoldingMouseImage sends the matching release.
            NativeMethods.mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, NativeMethods.GetMessageExtraInfo());

        }

        public static void ReleaseHoldingMouseImage()
        {
            NativeMethods.mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, NativeMethods.GetMessageExtraInfo());
        }

        private static string GetJPath(long ac, AccessibleContextInfo aci)
        {
            string jpath = string.Empty;
            // For example, an element with role frame and name Main gives the single segment
            // /frame,Main.
            if (aci.IndexInParent == -1)
            {
                jpath = "/" + EscapeContents(aci.RoleEnUS) + "," + EscapeContents(aci.Name);
            }
            else
            {
                long parentAc = 0;
                try
                {
                    parentAc = JavaHook.GetAccessibleParentFromContext(ac);
                    long topLevel = 0;
                    try
                    {
                        // The top-level object's info is passed down so CreateJPath can recognize
                        // where to stop walking up.
                        topLevel = JavaHook.GetTopLevelObject(ac);
                        AccessibleContextInfo topAci = JavaHook.GetAccessibleContextInfo(topLevel);
                        AccessibleContextInfo parentAci = JavaHook.GetAccessibleContextInfo(parentAc);

                        // Items inside a table, list, page tab list or combo box, and elements
                        // whose role is unknown, are identified by their container instead. A list
                        // item under a list named Files therefore gives a path ending in
                        // /list,Files followed by the list's own index.
                        if (parentAci.RoleEnUS.ToLower().Equals("table") ||
                                     parentAci.RoleEnUS.ToLower().Equals("list") ||
                                     parentAci.RoleEnUS.ToLower().Equals("page tab list") ||
                                     parentAci.RoleEnUS.ToLower().Equals("combo box") ||
                                     aci.RoleEnUS.ToLower().Equals("unknown"))
                        {
                            jpath = CreateJPath(parentAc, parentAci, topAci, true);
                        }
                        else
                        {
                            jpath = CreateJPath(ac, aci, topAci, true);
                        }
                    }
                    finally
                    {
                        if (topLevel != 0)
                        {
                            JavaHook.ReleaseJavaObject(topLevel);
                        }
                    }
                }
                finally
                {
                    if (parentAc != 0)
                    {
                        JavaHook.ReleaseJavaObject(parentAc);
                    }
                }
            }

            return jpath;
        }

        private static string CreateJPath(long ac, AccessibleContextInfo aci, AccessibleContextInfo topAci, bool bTarget = false)
        {
            string jpath = string.Empty;
            // A zero handle ends the recursion with an empty prefix.
            if (ac == 0)
            {
                return string.Empty;
            }
            long parentAc = 0;
            try
            {
                parentAc = JavaHook.GetAccessibleParentFromContext(ac);
                string prev = string.Empty;
                AccessibleContextInfo parentAci = JavaHook.GetAccessibleContextInfo(parentAc);

                if (bTarget)
                {
                    // The target segment carries role, name and index, so it picks out the element
                    // even among siblings that are otherwise identical.
                    jpath = "/" + EscapeContents(aci.RoleEnUS) + "," + EscapeContents(aci.Name) + "," + aci.IndexInParent.ToString();
                }
                else
                {
                    // Reaching an element with the top-level object's role and index stops the
                    // walk and writes the root segment as role and name only.
                    if (topAci.RoleEnUS.Equals(aci.RoleEnUS) && topAci.IndexInParent == aci.IndexInParent)
                    {
                        jpath = "/" + EscapeContents(topAci.RoleEnUS) + "," + EscapeContents(topAci.Name);
                        return jpath;
                    }

                    // A parent with one child or none adds no segment for this level, and the path
                    // skips straight to the parent's segment.
                    if (parentAci.ChildrenCount > 1)
                    {
                        // When a sibling shares the role, the role is written only if some sibling
                        // also has a different role; a sibling with the same role and name then
                        // forces the index, otherwise the name is used. Example: an OK button
                        // beside a Cancel button and a label gives /button,OK, and beside buttons
                        // only it gives /,OK. Next to a second OK button at index 2 it gives
                        // /button,,2, or /,,2 when all siblings are buttons.
                        if (HasRoleInAccessibleContext(aci, parentAc))
                        {
                            if (OtherRoleInAccessibleContext(aci, parentAc))
                            {
                                prev = "/";
                                prev = prev + EscapeContents(aci.RoleEnUS);
                            }

                            if (HasRoleAndNameInAccessibleContext(aci, parentAc))
                            {
                                if (string.IsNullOrEmpty(prev))
                                {
                                    prev = "/";
                                }
                                prev = prev + ",";
                                prev = prev + ",";
                                prev = prev + aci.IndexInParent.ToString();
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(prev))
                                {
                                    prev = "/";
                                }
                                prev = prev + ",";
                                prev = prev + EscapeContents(aci.Name);
                            }
                        }
                        else
                        {
                            // No sibling shares the role, so the role alone marks the element at
                            // this level.
                            prev = "/";
                            prev = prev + EscapeContents(aci.RoleEnUS);
                        }
                    }
                    jpath = prev;
                }

                // The parent's path is built first and this level's segment is appended after it,
                // so the string reads from the root down to the target.
                jpath = CreateJPath(parentAc, parentAci, topAci, false) + jpath;
            }
            finally
            {
                if (parentAc != 0)
                {
                    JavaHook.ReleaseJavaObject(parentAc);
                }
            }
            return jpath;
        }

        private static bool HasRoleInAccessibleContext(AccessibleContextInfo aci, long ac)
        {
            // Each of the three sibling checks re-reads the parent's child list, skips the element
            // itself by comparing IndexInParent, stops at the first match and releases each child
            // handle it opened.
            bool bFlg = false;
            AccessibleContextInfo parentAci = JavaHook.GetAccessibleContextInfo(ac);
            for (int i = 0; i < parentAci.ChildrenCount; i++)
            {
                long childac = 0;
                try
                {
                    childac = JavaHook.GetAccessibleChildFromContext(ac, i);
                    AccessibleContextInfo childaci = JavaHook.GetAccessibleContextInfo(childac);
                    if (aci.IndexInParent != childaci.IndexInParent &&
                        aci.RoleEnUS.Equals(childaci.RoleEnUS))
                    {
                        bFlg = true;
                        break;
                    }
                }
                finally
                {
                    if (childac != 0)
                    {
                        JavaHook.ReleaseJavaObject(childac);
                    }
                }
            }
            return bFlg;
        }

        private static bool OtherRoleInAccessibleContext(AccessibleContextInfo aci, long ac)
        {
            bool bFlg = false;
            AccessibleContextInfo parentAci = JavaHook.GetAccessibleContextInfo(ac);
            for (int i = 0; i < parentAci.ChildrenCount; i++)
            {
                long childac = 0;
                try
                {
                    childac = JavaHook.GetAccessibleChildFromContext(ac, i);
                    AccessibleContextInfo childaci = JavaHook.GetAccessibleContextInfo(childac);
                    if (aci.IndexInParent != childaci.IndexInParent &&
                        !aci.RoleEnUS.Equals(childaci.RoleEnUS))
                    {
                        bFlg = true;
                        break;
                    }
                }
                finally
                {
                    if (childac != 0)
                    {
                        JavaHook.ReleaseJavaObject(childac);
                    }
                }
            }
            return bFlg;
        }

        private static bool HasRoleAndNameInAccessibleContext(AccessibleContextInfo aci, long ac)
        {
            bool bFlg = false;
            AccessibleContextInfo parentAci = JavaHook.GetAccessibleContextInfo(ac);
            for (int i = 0; i < parentAci.ChildrenCount; i++)
            {
                long childac = 0;
                try
                {
                    childac = JavaHook.GetAccessibleChildFromContext(ac, i);
                    AccessibleContextInfo childaci = JavaHook.GetAccessibleContextInfo(childac);
                    if (aci.IndexInParent != childaci.IndexInParent &&
                        aci.RoleEnUS.Equals(childaci.RoleEnUS) &&
                        aci.Name.Equals(childaci.Name))
                    {
                        bFlg = true;
                        break;
                    }
                }
                finally
                {

                    if (childac != 0)
                    {
                        JavaHook.ReleaseJavaObject(childac);
                    }
                }
            }
            return bFlg;
        }

        private static string GetRoleName(long ac, AccessibleContextInfo aci)
        {
            // Applies the same container rule as GetJPath, so the role reported matches the
            // element a path would name.
            string roleName = aci.RoleEnUS;
            long parentAc = 0;
            try
            {
                parentAc = JavaHook.GetAccessibleParentFromContext(ac);
                AccessibleContextInfo parentAci = JavaHook.GetAccessibleContextInfo(parentAc);

                if (parentAci.RoleEnUS.ToLower().Equals("table") ||
                             parentAci.RoleEnUS.ToLower().Equals("list") ||
                             parentAci.RoleEnUS.ToLower().Equals("page tab list") ||
                             parentAci.RoleEnUS.ToLower().Equals("combo box") ||
                             aci.RoleEnUS.ToLower().Equals("unknown"))
                {
                    roleName = parentAci.RoleEnUS;
                }
                else
                {
                    roleName = aci.RoleEnUS;
                }
            }
            finally
            {
                if (parentAc != 0)
                {
                    JavaHook.ReleaseJavaObject(parentAc);
                }
            }
            return roleName;
        }

        private static void DumpFromJPath(StreamWriter sw, long ac, int depth)
        {
            AccessibleContextInfo aci = JavaHook.GetAccessibleContextInfo(ac);
            // One tab per level: a node at depth 2 is written as two tabs, then role,name,index,
            // with no escaping of commas or slashes in the fields.
            string tabs = string.Empty;
            for (int j = 0; j < depth; j++)
            {
                tabs += "\t";
            }
            sw.WriteLine(string.Format("{0}{1},{2},{3}", tabs, aci.RoleEnUS, aci.Name, aci.IndexInParent));
            for (int i = 0; i < aci.ChildrenCount; i++)
            {
                long childac = 0;
                try
                {
                    childac = JavaHook.GetAccessibleChildFromContext(ac, i);
                    // Each child's whole subtree is written before that child's handle is released
                    // and the next child is read, giving depth-first order.
                    DumpFromJPath(sw, childac, depth + 1);
                }
                finally
                {
                    if (childac != 0)
                    {
                        JavaHook.ReleaseJavaObject(childac);
                    }
                }
            }
        }

        private static string EscapeContents(string value)
        {
            // Backslashes are doubled first so the escapes added for slashes and commas are not
            // doubled again; for example a/b,c becomes a\/b\,c. The value must not be null.
            return value.Replace("\\", "\\\\").Replace("/", "\\/").Replace(",", "\\,");
        }
    }
}
