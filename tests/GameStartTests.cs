/*
 * Starting the game: the process gets --host/--port [--tls [--tls-pin]] in the game folder, and
 * the arguments are quoted by the Windows command-line rules.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Pioneer.Launcher.Tests {
    public sealed class GameStartTests : GameFolder {
        [Fact]
        public void StartGameRunsExeInGameFolderWithServerArguments() {
            // The script writes to a temporary file and then renames it, so the polling loop never
            // reads a half-written args.txt. The chmod call makes this test depend on a Unix-like
            // host.
            WriteLocal("game.sh", "#!/bin/sh\necho \"$@\" > args.tmp && mv args.tmp args.txt\n");
            Process.Start("chmod", "+x \"" + Local("game.sh") + "\"").WaitForExit();

            // The pin goes in with spaces around it and reaches the script trimmed.
            Updater.StartGame(Dir, "game.sh", "127.0.0.1", 7777, true, " ab12 ");

            // The loop polls up to 100 times, 100 ms apart, which is about ten seconds. The script
            // can finish after StartGame has returned.
            for (int i = 0; i < 100 && !File.Exists(Local("args.txt")); i++) Thread.Sleep(100);
            Assert.Equal("--host 127.0.0.1 --port 7777 --tls --tls-pin ab12", File.ReadAllText(Local("args.txt")).Trim());
            // A missing executable comes out as a Win32Exception from starting the process.
            Assert.Throws<Win32Exception>(() => Updater.StartGame(Dir, "missing.exe", "127.0.0.1", 7777));
        }

        /// <summary>
        /// The host is always quoted, and a non-blank pin is quoted too. A blank pin drops
        /// --tls-pin but keeps --tls. Backslashes are doubled only when they come before a quote or
        /// at the end. For example, C:\dir\ becomes "C:\dir\\", so the closing quote stays a quote,
        /// while a\b is left alone.
        /// </summary>
        [Theory]
        [InlineData("my host", true, " AB12 ", "--host \"my host\" --port 7000 --tls --tls-pin \"AB12\"")]
        [InlineData("h", false, "AB12", "--host \"h\" --port 7000")]
        [InlineData("h", true, " ", "--host \"h\" --port 7000 --tls")]
        [InlineData("a\"b", false, "", "--host \"a\\\"b\" --port 7000")]
        [InlineData("a\\\"b", false, "", "--host \"a\\\\\\\"b\" --port 7000")]
        [InlineData("C:\\dir\\", false, "", "--host \"C:\\dir\\\\\" --port 7000")]
        [InlineData("a\\b", false, "", "--host \"a\\b\" --port 7000")]
        [InlineData("", false, "", "--host \"\" --port 7000")]
        public void GameArgumentsAreQuoted(string host, bool tls, string pin, string expected) {
            Assert.Equal(expected, Updater.BuildGameArguments(host, 7000, tls, pin));
        }
    }
}
