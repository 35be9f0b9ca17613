using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Core.Tests
{
    public class QueueAndSecretTests
    {
        [Fact]
        public void WorkThreadBlockedOnItsQueueRunsTasksInOrder()
        {
            WorkThread thread = new WorkThread(new TestLogger(), "queue test");
            List<int> ran = new List<int>();
            thread.Start();
            Thread.Sleep(200);

            for (int i = 1; i <= 5; i++)
            {
                int n = i;
                thread.ScheduleTask(() => ran.Add(n), "task " + n);
            }
            thread.ScheduleTask(() => { }, "last", true);
            thread.Stop();

            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, ran);
        }

        [Fact]
        public void StoredSecretIsReadBackOnlyFromWhatSimpleAESMade()
        {
            string stored;
            using (SimpleAES aes = new SimpleAES())
            {
                stored = aes.EncryptToString("s3cret");
                Assert.Equal("s3cret", aes.DecryptString(stored));
            }
            Assert.True(Validate.RoamingProfileSecret(stored));

            char[] tampered = stored.ToCharArray();
            tampered[10] = tampered[10] == 'A' ? 'B' : 'A';
            Assert.False(Validate.RoamingProfileSecret(new string(tampered)));
            Assert.False(Validate.RoamingProfileSecret(Convert.ToBase64String(new byte[64])));
            Assert.False(Validate.RoamingProfileSecret("s3cret"));
        }
    }
}
