/*
 * Exercises TransmissionQueue alone: work queued under a key goes to the DoWork handlers, and the
 * wait handle that QueueForWork returns is released once Next is called with that key. Each test
 * stops its queue at the end.
 */
using System;
using System.Threading;
using DTMServer;
using Xunit;

namespace DTMServer.Tests
{
	public class TransmissionQueueTests
	{
		[Fact]
		public void WorkRunsOnTheQueueAndNextReleasesItsCaller()
		{
			var queue = new TransmissionQueue<string>("test");
			queue.DoWork += (sender, args) => queue.Next(args.Work);

			EventWaitHandle done = queue.QueueForWork("a", "a");

			Assert.True(done.WaitOne(3000));
			Assert.Null(queue.GetWorkItem("a"));
			queue.Stop();
		}

		[Fact]
		public void AThirdPendingRequestIsRefused()
		{
			var queue = new TransmissionQueue<string>("test");

			Assert.NotNull(queue.QueueForWork("a", "a"));
			Assert.NotNull(queue.QueueForWork("b", "b"));
			// With two items pending and no handler to take them, a third is refused with null.
			Assert.Null(queue.QueueForWork("c", "c"));
			Assert.Equal("b", queue.GetWorkItem("b"));
			queue.Stop();
		}

		[Fact]
		public void AFailingHandlerIsReportedAndTheQueueGoesOn()
		{
			var queue = new TransmissionQueue<string>("test");
			var reported = new ManualResetEvent(false);
			Exception error = null;
			queue.DoWork += (sender, args) =>
			{
				if (args.Work == "bad") throw new InvalidOperationException(args.Work);
				queue.Next(args.Work);
			};
			queue.WorkException += (sender, args) => { error = args.Exception; reported.Set(); };

			queue.QueueForWork("bad", "bad");
			Assert.True(reported.WaitOne(3000));
			// The failed item is released by hand; only then does the queue run the next work.
			queue.Next("bad");
			Assert.True(queue.QueueForWork("good", "good").WaitOne(3000));
			Assert.IsType<InvalidOperationException>(error);
			queue.Stop();
		}
	}
}
