/*
 * Keeps two independent undo/redo histories, one for Vid commands and one for TB commands. Each is
 * a list plus a cursor counting how many entries are currently applied. Back undoes the entry just
 * before the cursor and moves the cursor left, while Apply redoes the entry at the cursor and
 * moves it right. Add does not run the command: it discards any undone entries after the cursor,
 * appends, and drops the oldest entry when the list is full. The static CtrlZXObj holds the most
 * recently constructed instance, and GetCtrlZX creates one on first use.
 */
using System.Collections.Generic;

namespace LEDController
{
    public class CtrlZX
    {
        // 指令集合
        public List<ICommandRecord> VidComCollection;
        public List<ICommandRecord> TBComCollection;

        public static bool BlockFrameCh = false;
        public static bool BlockFieldCh = false;

        /// <summary>
        /// This is the default capacity of each history when the parameterless constructor is used.
        /// </summary>
        public static readonly int VidComLen = 200;
        public static readonly int TBComLen = 200;

        public int VidComColMaxLen;
        public int TBComColMaxLen;
        /// <summary>
        /// Each cursor stays in 0..Count of its list, and Count stays at or below its MaxLen
        /// through Add.
        /// </summary>
        public int VidComColCurPos;
        public int TBComColCurPos;

        public static CtrlZX CtrlZXObj = null;

        public CtrlZX() : this(VidComLen, TBComLen) { }
        public CtrlZX(int VidComLen, int TBComLen)
        {
            VidComColMaxLen = VidComLen;
            TBComColMaxLen = TBComLen;
            VidComCollection = new List<ICommandRecord>();
            TBComCollection = new List<ICommandRecord>();
            // Every construction replaces the shared instance, so a second CtrlZX changes what
            // GetCtrlZX returns.
            CtrlZXObj = this;
        }

        public static CtrlZX GetCtrlZX()
        {
            if (CtrlZXObj == null)
                CtrlZXObj = new CtrlZX();
            return CtrlZXObj;
        }

        /// <summary>
        /// Ctrl+Z
        /// </summary>
        /// <param name="type">命令集合类型</param>
        /// <returns>True表示操作成功，False表示无法操作</returns>
        public bool VidTBComBack(CommandType type)
        {
            if (type == CommandType.Vid)
            {
                if (VidComColCurPos > 0)
                {
                    // The record's Back runs before the cursor moves, so if Back throws, the
                    // cursor still counts that entry as applied.
                    VidComCollection[VidComColCurPos - 1].Back();
                    VidComColCurPos--;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (type == CommandType.TB)
            {
                if (TBComColCurPos > 0)
                {
                    TBComCollection[TBComColCurPos - 1].Back();
                    TBComColCurPos--;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Ctrl+Y
        /// </summary>
        /// <param name="type">命令集合类型</param>
        /// <returns>True表示操作成功，False表示无法操作</returns>
        public bool VidTBComApply(CommandType type)
        {
            if (type == CommandType.Vid)
            {
                // Redo is possible only while undone entries remain at or after the cursor.
                if (VidComCollection.Count > VidComColCurPos)
                {
                    VidComCollection[VidComColCurPos].Apply();
                    VidComColCurPos++;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (type == CommandType.TB)
            {
                if (TBComCollection.Count > TBComColCurPos)
                {
                    TBComCollection[TBComColCurPos].Apply();
                    TBComColCurPos++;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 添加指令
        /// </summary>
        /// <param name="type">命令集合类型</param>
        /// <param name="com">命令记录</param>
        public void VidTBComAdd(CommandType type, ICommandRecord com)
        {
            if (type == CommandType.Vid)
            {
                // 当且仅当有一个命令但不能后退时Count == 1 && VidComColCurPos == 0
                // 有 [1....VidComColCurPos][VidComColCurPos....] 两个块
                // 将第二块删除，第一块最后增加一个新命令
                if (VidComColCurPos == VidComCollection.Count)
                {
                    // At capacity the oldest entry is removed and the cursor is left alone. For
                    // example, with MaxLen 200, Count 200 and Pos 200, Count becomes 199 and then
                    // 200 after Add, with Pos still 200.
                    if (VidComCollection.Count == VidComColMaxLen)
                        VidComCollection.RemoveAt(0);
                    else
                        VidComColCurPos++;
                    VidComCollection.Add(com);
                }
                else
                {
                    // This removes the undone tail from the end so no elements shift. With Count 5
                    // and Pos 2, it removes indices 4, 3 and 2, then Add gives Count 3 and Pos 3.
                    // Because Pos was below Count, the new Count cannot exceed MaxLen.
                    for (int k = VidComCollection.Count; k > VidComColCurPos; k--)
                    {
                        VidComCollection.RemoveAt(k - 1);
                    }
                    VidComCollection.Add(com);
                    VidComColCurPos++;
                }
            }
            else if (type == CommandType.TB)
            {
                // 当且仅当有一个命令但不能后退时Count == 1 && VidComColCurPos == 0
                // 有 [1....VidComColCurPos][VidComColCurPos....] 两个块
                // 将第二块删除，第一块最后增加一个新命令
                if (TBComColCurPos == TBComCollection.Count)
                {
                    // This mirrors the Vid branch for the TB history, including dropping the
                    // oldest entry at TBComColMaxLen.
                    if (TBComCollection.Count == TBComColMaxLen)
                        TBComCollection.RemoveAt(0);
                    else
                        TBComColCurPos++;
                    TBComCollection.Add(com);
                }
                else
                {
                    for (int k = TBComCollection.Count; k > TBComColCurPos; k--)
                    {
                        TBComCollection.RemoveAt(k - 1);
                    }
                    TBComCollection.Add(com);
                    TBComColCurPos++;
                }
            }
        }

        /// <summary>
        /// Clears only the chosen history and its cursor; the data the records changed is not
        /// touched.
        /// </summary>
        public void VidTBComReset(CommandType type)
        {
            if (type == CommandType.TB)
            {
                TBComCollection.Clear();
                TBComColCurPos = 0;
            }
            else if (type == CommandType.Vid)
            {
                VidComCollection.Clear();
                VidComColCurPos = 0;
            }
        }
    }
}
