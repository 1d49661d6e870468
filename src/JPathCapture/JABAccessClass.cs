/*
 * Locates the Java accessibility object under a screen point and describes it in one of two forms:
 * a path of escaped role, name and index segments separated by slashes, or a bare role name. It
 * also writes a tab-indented dump of a window's accessibility tree and synthesizes left-button
 * presses. DisplayIdentificationInformationAt records the window it hit in TargetWnd, and
 * WriteDumpFile later dumps that window, so a dump always follows the last lookup. Each context
 * handle taken from JavaHook is released in a finally block by the method that obtained it,
 * including inside the recursive path and dump walks.
 */
namespace JPathCapture
{
	using System;
	using System.IO;
	using DorbeTo.Hook;

	/// <summary>
	/// JABAgentクラス
	/// </summary>
	internal class JABAccessClass
	{
		/// <summary>
		/// 画面座標からオブジェクト取得情報を要求します。
		/// </summary>
		/// <param name="x">特定する画面座標 (X)。</param>
		/// <param name="y">特定する画面座標 (Y)。</param>
		/// <param name="bJPathFormat">オブジェクト情報取得を JPath または Role で行うかを指定。</param>
		/// <returns>JPath 形式もしくは Role 名で構成されたオブジェクト情報。</returns>
		public static string DisplayIdentificationInformationAt(int x, int y, bool bJPathFormat = true)
		{
			IntPtr tHandle;
			string result = string.Empty;

			// ウィンドウハンドル取得
			tHandle = GenericClass.NativeMethods.WindowFromPoint(new System.Drawing.Point(x, y));

			// With no window at the point, the result stays empty in both formats and TargetWnd
			// keeps its previous value.
			if (tHandle == IntPtr.Zero)
			{
				// ウィンドウハンドルが取得できない場合、空白を返却する。
				if (bJPathFormat)
				{
					return string.Empty;
				}
			}
			else
			{
				TargetWnd = tHandle;

				// Declared outside the try so the finally can release the window's root context
				// even when a later call throws.
				long vm = 0;
				try
				{
					// ウィンドウハンドルからアクセシブルコンテキストを取得
					vm = JavaHook.GetAccessibleContextFromHWND(TargetWnd);
					if (vm != 0)
					{
						long oac = 0;

						// Any exception raised while looking up or describing the object is
						// swallowed, which leaves result empty, while the finally still releases
						// the object found.
						try
						{
							// 指定座標からオブジェクトを取得
							JavaHook.GetAccessibleContextAt(vm, x, y, out oac);

							AccessibleContextInfo aci = JavaHook.GetAccessibleContextInfo(oac);

							// When nothing is found at the point, the window's first child is used
							// instead, but only if its English role is "list item"; in that case
							// the finally below releases it as oac, and otherwise it is released
							// at once.
							if (oac == 0)
							{
								var child = JavaHook.GetAccessibleChildFromContext(vm, 0);
								var aco = JavaHook.GetAccessibleContextInfo(child);
								if (aco.RoleEnUS == "list item")
								{
									oac = child;
									aci = aco;
								}
								else if (child != 0)
								{
									JavaHook.ReleaseJavaObject(child);
								}
							}

							if (bJPathFormat)
							{
								result = GetJPath(oac, aci);
							}
							else
							{
								result = GetRoleName(oac, aci);
							}
						}
						catch (Exception)
						{
							// 特になし
						}
						finally
						{
							if (oac != 0)
							{
								JavaHook.ReleaseJavaObject(oac);
							}
						}
					}
				}
				finally
				{
					if (vm != 0)
					{
						JavaHook.ReleaseJavaObject(vm);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// ウィンドウハンドルからターゲットが所属するダンプファイルを作成します。
		/// </summary>
		/// <param name="fileName">Dump出力ファイル名</param>
		public static void WriteDumpFile(string fileName)
		{
			// Dumpファイル書き込み先指定
			using (var sw = new StreamWriter(fileName))
			{
				// Uses the window last recorded by DisplayIdentificationInformationAt; the using
				// block disposes the writer, and so flushes the file, even if the walk throws.
				var vm = JavaHook.GetAccessibleContextFromHWND(TargetWnd);

				if (vm != 0)
				{
					try
					{
						DumpFromJPath(sw, vm, 0);
					}
					finally
					{
						if (vm != 0)
						{
							JavaHook.ReleaseJavaObject(vm);
						}
					}
				}
			}
		}

		/// <summary>
		/// ターゲットウィンドウ
		/// </summary>
		public static IntPtr TargetWnd { get; set; } = IntPtr.Zero;

		/// <summary>
		/// マウスボタンを押下します。
		/// </summary>
		public static void StartHoldingMouseImage()
		{
			// dx and dy are zero and no move flag is set, so the press lands at the cursor's
			// current position; the button stays held until ReleaseHoldingMouseImage sends the
			// matching up event.
			GenericClass.NativeMethods.mouse_event(GenericClass.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, GenericClass.NativeMethods.GetMessageExtraInfo());
		}

		/// <summary>
		/// ホールドしているマウスボタンを解除します。
		/// </summary>
		public static void ReleaseHoldingMouseImage()
		{
			GenericClass.NativeMethods.mouse_event(GenericClass.MOUSEEVENTF_LEFTUP, 0, 0, 0, GenericClass.NativeMethods.GetMessageExtraInfo());
		}

		// JPath文字列を生成します。
		private static string GetJPath(long ac, AccessibleContextInfo aci)
		{
			string jpath = string.Empty;
			// An index of -1 is treated as having no place in a parent, so a single "/role,name"
			// segment is returned without walking up.
			if (aci.IndexInParent == -1)
			{
				// EscapeContents doubles backslashes first, so the backslashes it then adds before
				// slashes and commas are not doubled again; for example, "a/b,c" becomes
				// "a\/b\,c".
				jpath = "/" + EscapeContents(aci.RoleEnUS) + "," + EscapeContents(aci.Name);
			}
			else
			{
				long pac = 0;
				try
				{
					pac = JavaHook.GetAccessibleParentFromContext(ac);
					long top = 0;
					try
					{
						top = JavaHook.GetTopLevelObject(ac);
						var topAci = JavaHook.GetAccessibleContextInfo(top);
						var paci = JavaHook.GetAccessibleContextInfo(pac);

						// The comparison is case-insensitive. For an item inside a table, list,
						// page tab list or combo box, or for an object whose own role is unknown,
						// the path targets the parent container instead, so the final segment
						// describes the container.
						if (paci.RoleEnUS.ToLower().Equals("table") ||
							paci.RoleEnUS.ToLower().Equals("list") ||
							paci.RoleEnUS.ToLower().Equals("page tab list") ||
							paci.RoleEnUS.ToLower().Equals("combo box") ||
							aci.RoleEnUS.ToLower().Equals("unknown"))
						{
							jpath = CreateJPath(pac, paci, topAci, true);
						}
						else
						{
							jpath = CreateJPath(ac, aci, topAci, true);
						}
					}
					finally
					{
						if (top != 0)
						{
							JavaHook.ReleaseJavaObject(top);
						}
					}
				}
				finally
				{
					if (pac != 0)
					{
						JavaHook.ReleaseJavaObject(pac);
					}
				}
			}

			return jpath;
		}

		/// <summary>
		/// Builds the path recursively from the top down: each call computes its own segment and
		/// then prepends its parent's path. The walk stops with an empty string at a zero handle,
		/// or with a "/role,name" segment at the level whose role and index match the top-level
		/// object. The target segment always carries "role,name,index". Ancestor segments keep only
		/// what distinguishes them among their siblings, and an ancestor whose parent has at most
		/// one child contributes nothing.
		/// </summary>
		private static string CreateJPath(long ac, AccessibleContextInfo aci, AccessibleContextInfo topAci, bool bTarget = false)
		{
			string jpath = string.Empty;
			string jpatharray = string.Empty;

			if (ac == 0)
			{
				return string.Empty;
			}

			long pac = 0;
			try
			{
				pac = JavaHook.GetAccessibleParentFromContext(ac);

				var paci = JavaHook.GetAccessibleContextInfo(pac);

				if (bTarget)
				{
					jpath = "/" + EscapeContents(aci.RoleEnUS) + "," + EscapeContents(aci.Name) + "," + aci.IndexInParent;
				}
				else
				{
					if (topAci.RoleEnUS.Equals(aci.RoleEnUS) && (topAci.IndexInParent == aci.IndexInParent))
					{
						jpath = "/" + EscapeContents(topAci.RoleEnUS) + "," + EscapeContents(topAci.Name);
						return jpath;
					}

					// Example: under a parent with children panel "A", panel "B" and a label,
					// panel "A" has a same-role sibling and a different-role sibling but no
					// sibling matching both role and name, which gives "/panel,A". If all three
					// children were panels named "A" and this one sat at index 2, the segment
					// would be "/,,2".
					if (paci.ChildrenCount > 1)
					{
						if (HasRoleInAccessibleContext(aci, pac))
						{
							if (OtherRoleInAccessibleContext(aci, pac))
							{
								jpatharray = "/" + EscapeContents(aci.RoleEnUS);
							}

							if (HasRoleAndNameInAccessibleContext(aci, pac))
							{
								if (string.IsNullOrEmpty(jpatharray))
								{
									jpatharray = "/,," + aci.IndexInParent;
								}
								else
								{
									jpatharray = jpatharray + ",," + aci.IndexInParent;
								}
							}
							else
							{
								jpatharray = (string.IsNullOrEmpty(jpatharray) ? "/" : jpatharray) + "," + EscapeContents(aci.Name);
							}
						}
						else
						{
							// No sibling shares this role, so the role alone identifies this
							// level.
							jpatharray = "/" + EscapeContents(aci.RoleEnUS);
						}
					}

					jpath = jpatharray;
				}

				// The parent handle is released only after the recursion that used it returns; the
				// recursive call takes and releases its own parent handle.
				jpath = CreateJPath(pac, paci, topAci) + jpath;
			}
			finally
			{
				if (pac != 0)
				{
					JavaHook.ReleaseJavaObject(pac);
				}
			}

			return jpath;
		}

		/// <summary>
		/// True when any sibling other than the one at aci's own index has the same English role,
		/// compared case-sensitively. Siblings are told apart by IndexInParent rather than by
		/// handle, and each child handle is released before the next one is fetched.
		/// </summary>
		private static bool HasRoleInAccessibleContext(AccessibleContextInfo aci, long ac)
		{
			bool result = false;
			var pci = JavaHook.GetAccessibleContextInfo(ac);
			for (int i = 0; i < pci.ChildrenCount; i++)
			{
				long c = 0;
				try
				{
					c = JavaHook.GetAccessibleChildFromContext(ac, i);
					var ci = JavaHook.GetAccessibleContextInfo(c);
					if (aci.IndexInParent != ci.IndexInParent)
					{
						if (aci.RoleEnUS.Equals(ci.RoleEnUS))
						{
							result = true;
							break;
						}
					}
				}
				finally
				{
					if (c != 0)
					{
						JavaHook.ReleaseJavaObject(c);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// The counterpart of HasRoleInAccessibleContext: true when any other sibling has a
		/// different role.
		/// </summary>
		private static bool OtherRoleInAccessibleContext(AccessibleContextInfo aci, long ac)
		{
			bool result = false;

			var pci = JavaHook.GetAccessibleContextInfo(ac);
			for (int i = 0; i < pci.ChildrenCount; i++)
			{
				long c = 0;
				try
				{
					c = JavaHook.GetAccessibleChildFromContext(ac, i);
					var ci = JavaHook.GetAccessibleContextInfo(c);
					if (aci.IndexInParent != ci.IndexInParent)
					{
						if (!aci.RoleEnUS.Equals(ci.RoleEnUS))
						{
							result = true;
							break;
						}
					}
				}
				finally
				{
					if (c != 0)
					{
						JavaHook.ReleaseJavaObject(c);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// True only when another sibling matches both role and name; the name then cannot tell
		/// them apart, so the caller uses the index instead.
		/// </summary>
		private static bool HasRoleAndNameInAccessibleContext(AccessibleContextInfo aci, long ac)
		{
			bool result = false;
			var pci = JavaHook.GetAccessibleContextInfo(ac);
			for (int i = 0; i < pci.ChildrenCount; i++)
			{
				long c = 0;
				try
				{
					c = JavaHook.GetAccessibleChildFromContext(ac, i);
					var ci = JavaHook.GetAccessibleContextInfo(c);
					if (aci.IndexInParent != ci.IndexInParent)
					{
						if (aci.RoleEnUS.Equals(ci.RoleEnUS))
						{
							if (aci.Name.Equals(ci.Name))
							{
								result = true;
								break;
							}
						}
					}
				}
				finally
				{
					if (c != 0)
					{
						JavaHook.ReleaseJavaObject(c);
					}
				}
			}

			return result;
		}

		// 指定座標からオブジェクトのRole名のみを取得します。
		private static string GetRoleName(long ac, AccessibleContextInfo aci)
		{
			string role = aci.RoleEnUS;
			long pac = 0;

			try
			{
				pac = JavaHook.GetAccessibleParentFromContext(ac);

				var paci = JavaHook.GetAccessibleContextInfo(pac);
				// Applies the same container rule as GetJPath, returning the parent's role for
				// items in tables, lists, page tab lists and combo boxes, or for an object whose
				// role is unknown.
				if (paci.RoleEnUS.ToLower().Equals("table") ||
					paci.RoleEnUS.ToLower().Equals("list") ||
					paci.RoleEnUS.ToLower().Equals("page tab list") ||
					paci.RoleEnUS.ToLower().Equals("combo box") ||
					aci.RoleEnUS.ToLower().Equals("unknown"))
				{
					role = paci.RoleEnUS;
				}
				else
				{
					role = aci.RoleEnUS;
				}
			}
			finally
			{
				if (pac != 0)
				{
					JavaHook.ReleaseJavaObject(pac);
				}
			}

			return role;
		}

		/// <summary>
		/// Dumpファイルに書き込みを行います。
		/// </summary>
		/// <param name="sw">StreamWriter</param>
		/// <param name="ac">アクセシブルコンテキスト</param>
		/// <param name="depth">階層の深さ</param>
		private static void DumpFromJPath(StreamWriter sw, long ac, int depth)
		{
			// Writes one pre-order line per node as "role,name,index" with no escaping, indented
			// by one tab per level, then recurses into each child. For example, a root with two
			// leaf children yields one unindented line followed by two lines with one tab each.
			var aci = JavaHook.GetAccessibleContextInfo(ac);

			string space = string.Empty;
			for (int i = 0; i < depth; i++)
			{
				space += "\t";
			}

			sw.WriteLine(string.Format("{0}{1},{2},{3}", space, aci.RoleEnUS, aci.Name, aci.IndexInParent));
			for (int i = 0; i < aci.ChildrenCount; i++)
			{
				long c = 0;
				try
				{
					c = JavaHook.GetAccessibleChildFromContext(ac, i);
					DumpFromJPath(sw, c, depth + 1);
				}
				finally
				{
					if (c != 0)
					{
						JavaHook.ReleaseJavaObject(c);
					}
				}
			}
		}

		/// <summary>
		/// フォーマット文字を置き換える。
		/// </summary>
		/// <param name="value">置き換える文字。</param>
		/// <returns>フォーマット文字を置き換えた文字。</returns>
		private static string EscapeContents(string value) => value.Replace("\\", "\\\\").Replace("/", "\\/").Replace(",", "\\,");
	}
}
