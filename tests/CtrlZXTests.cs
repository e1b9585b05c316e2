/*
 * The tests drive CtrlZX's undo and redo histories with a command that writes "+name" to a shared
 * log when applied and "-name" when taken back. Reading the log shows which entries each undo or
 * redo reached and in what order. The tests cover undo and redo order, the TB and Vid histories
 * being separate, a new command dropping the redo entries, a full history losing its oldest entry,
 * and reset.
 */
using System.Collections.Generic;
using Xunit;

namespace LEDController.Tests
{
    public class CtrlZXTests
    {
        class Step : ICommandRecord
        {
            public readonly List<string> Log;
            public readonly string Name;
            public Step(List<string> log, string name) { Log = log; Name = name; }
            public void Apply() { Log.Add("+" + Name); }
            public void Back() { Log.Add("-" + Name); }
        }

        [Fact]
        public void UndoAndRedoWalkTheHistory()
        {
            var log = new List<string>();
            var z = new CtrlZX();
            // Constructing a CtrlZX makes it the instance that GetCtrlZX returns.
            Assert.Same(z, CtrlZX.GetCtrlZX());
            z.VidTBComAdd(CommandType.TB, new Step(log, "a"));
            z.VidTBComAdd(CommandType.TB, new Step(log, "b"));
            Assert.True(z.VidTBComBack(CommandType.TB));
            Assert.True(z.VidTBComBack(CommandType.TB));
            Assert.False(z.VidTBComBack(CommandType.TB));
            Assert.True(z.VidTBComApply(CommandType.TB));
            // Adding a command does not apply it, so no "+a" or "+b" appears until the redo. Undo
            // runs b then a, a third undo finds nothing, and the redo reapplies a, the oldest
            // undone entry.
            Assert.Equal(new[] { "-b", "-a", "+a" }, log);
            // The video history is separate.
            Assert.False(z.VidTBComBack(CommandType.Vid));
        }

        [Fact]
        public void NewCommandCutsTheRedoEntries()
        {
            var log = new List<string>();
            var z = new CtrlZX();
            z.VidTBComAdd(CommandType.TB, new Step(log, "a"));
            z.VidTBComAdd(CommandType.TB, new Step(log, "b"));
            z.VidTBComBack(CommandType.TB);
            z.VidTBComAdd(CommandType.TB, new Step(log, "c"));
            // Adding c after undoing b removed b from the redo side. The two undos then take back
            // c, then a.
            Assert.False(z.VidTBComApply(CommandType.TB));
            z.VidTBComBack(CommandType.TB);
            z.VidTBComBack(CommandType.TB);
            Assert.Equal(new[] { "-b", "-c", "-a" }, log);
        }

        [Fact]
        public void FullHistoryDropsTheOldestAndResetClears()
        {
            var log = new List<string>();
            // With these arguments the Vid history keeps two entries. After a, b and c are added,
            // undo reaches only c and b.
            var z = new CtrlZX(2, 2);
            foreach (var n in new[] { "a", "b", "c" })
                z.VidTBComAdd(CommandType.Vid, new Step(log, n));
            while (z.VidTBComBack(CommandType.Vid)) { }
            Assert.Equal(new[] { "-c", "-b" }, log);
            z.VidTBComReset(CommandType.Vid);
            Assert.False(z.VidTBComApply(CommandType.Vid));
        }
    }
}
