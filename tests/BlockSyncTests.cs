/*
 * Exercises BlockSync matching, planning and signature parsing on signatures produced by
 * UpdateServer.Signature, so the parser reads exactly the bytes the server writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dralarel.Sync;
using Xunit;

namespace Launcher.Tests {
    // Signatures come from the stand-in update server's own code, as the launcher fetches them.
    public class BlockSyncTests {
        static BlockSync.Signature Sign(byte[] bytes) {
            var file = Path.Combine(Release.Temp(), "new.dat");
            File.WriteAllBytes(file, bytes);
            return BlockSync.Signature.Parse(UpdateServer.Signature(file, UpdateServer.BlockSize));
        }

        [Fact]
        public void BytesInsertedNearTheStartLeaveEveryLaterBlockToCopy() {
            var old = Release.Random(1 << 20, 7);
            // Inserting 10 bytes at offset 100 of a 1 MiB file gives 17 new blocks: block 0 holds
            // the insertion, blocks 1 to 15 are old bytes shifted by 10, and block 16 is a 10-byte
            // tail.
            var fresh = new byte[old.Length + 10];
            Array.Copy(old, 0, fresh, 0, 100);
            Array.Copy(old, 100, fresh, 110, old.Length - 100);
            var oldFile = Path.Combine(Release.Temp(), "old.dat");
            File.WriteAllBytes(oldFile, old);
            var sig = Sign(fresh);

            long[] known = BlockSync.Match(sig, oldFile, () => false);
            for (int i = 1; i < known.Length - 1; i++) Assert.Equal(i * 65536L - 10, known[i]);
            List<BlockSync.Run> runs = BlockSync.Plan(sig, known, 100);
            long copy, need; int requests;
            BlockSync.Totals(runs, out copy, out need, out requests);
            // Only block 0 and the short tail are fetched, 65536 + 10 bytes in 2 requests, since
            // blocks 1 to 15 sit back to back in the old file and form one copy.
            Assert.Equal(65536 + 10, need);
            Assert.Equal(2, requests);

            // The plan rebuilds the new file from the old one and the downloaded runs.
            var built = new byte[sig.Length];
            foreach (var run in runs)
                Array.Copy(run.Download ? fresh : old, run.Download ? run.NewOffset : run.OldOffset, built, run.NewOffset, run.Length);
            Assert.Equal(fresh, built);
            // A cancel check that returns true stops matching before any read and yields null.
            Assert.Null(BlockSync.Match(sig, oldFile, () => true));
        }

        [Fact]
        public void PlanJoinsShortCopiesUntilTheRequestsFit() {
            var sig = Sign(Release.Random(20 * 65536, 8));
            var known = new long[20];
            // Even blocks download and odd ones copy, giving 10 downloads with 9 equal 65536-byte
            // gaps. With a limit of 3, the 7 lowest-indexed gaps are joined, so blocks 0 to 14
            // become one download and blocks 16 and 18 stay separate.
            for (int i = 0; i < known.Length; i++) known[i] = i % 2 == 0 ? -1 : i * 65536L;
            List<BlockSync.Run> runs = BlockSync.Plan(sig, known, 3);
            long copy, need; int requests;
            BlockSync.Totals(runs, out copy, out need, out requests);
            Assert.Equal(3, requests);
            Assert.Equal(sig.Length, copy + need);
            long at = 0;
            foreach (var run in runs) { Assert.Equal(at, run.NewOffset); at += run.Length; }
        }

        [Fact]
        public void CutOffSignatureIsRefused() {
            var file = Path.Combine(Release.Temp(), "new.dat");
            File.WriteAllBytes(file, Release.Random(100000, 9));
            var bytes = UpdateServer.Signature(file, UpdateServer.BlockSize);
            // 100000 bytes make 2 blocks and a 56-byte signature; one byte short no longer equals
            // 16 + 20 per block.
            Array.Resize(ref bytes, bytes.Length - 1);
            Assert.Throws<FormatException>(() => BlockSync.Signature.Parse(bytes));
        }
    }
}
