/*
 * Runs queued work items one at a time, in arrival order, on a single background thread per queue
 * by raising DoWork for each. A caller queues an item under a key and receives a wait handle,
 * which is set only when Next is called with that key, so whoever handles the response decides
 * when the request is finished. The item queue and the key map are both guarded by locking
 * _workQueue. An exception from a DoWork handler is passed to WorkException and the worker keeps
 * running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace DTMServer
{
	public class TransmissionQueueEventArgs<T> : EventArgs
	{
		private readonly T _work;

		public T Work
		{
			get { return _work; }
		}

		public TransmissionQueueEventArgs(T work)
		{
			_work = work;
		}
	}

	public class TransmissionQueueExceptionEventArgs : EventArgs
	{
		public Exception Exception { get; private set; }

		public TransmissionQueueExceptionEventArgs(Exception exception)
		{
			Exception = exception;
		}
	}

	public sealed class TransmissionQueue<T>
	{
		/// <summary>
		/// Auto-reset: several Set calls before the worker waits wake it only once, so the worker
		/// drains the whole queue after each wake.
		/// </summary>
		private readonly EventWaitHandle _waitProcess = new EventWaitHandle(false, EventResetMode.AutoReset);
		private readonly AutoResetEvent _stop = new AutoResetEvent(false);

		private readonly Thread _processThread;

		private readonly Queue<T> _workQueue;
		/// <summary>
		/// Maps a key to its work item and wait handle; an entry stays after the item is dequeued
		/// and lives until Next, so GetWorkItem can still find it while a response is awaited.
		/// </summary>
		private readonly Dictionary<string, object[]> _pendingRequest = new Dictionary<string, object[]>();

		public delegate void DoWorkDlgt(object sender, TransmissionQueueEventArgs<T> args);

		public delegate void WorkExceptionDlgt(object sender, TransmissionQueueExceptionEventArgs args);

		public event DoWorkDlgt DoWork;
		public event WorkExceptionDlgt WorkException;

		public TransmissionQueue(string queueId)
		{
			_workQueue = new Queue<T>();

			// As a background thread it does not keep the process alive; the hash code in the name
			// tells apart queues created with the same id.
			_processThread = new Thread(ProcessQueueWork)
			                 	{
			                 		IsBackground = true,
			                 		Name = "ProcessingQueue-" + queueId + "(" + GetHashCode() + ")"
			                 	};
			_processThread.Start();
		}

		public EventWaitHandle QueueForWork(string key, T work)
		{
			EventWaitHandle newWaitProcess = new EventWaitHandle(false, EventResetMode.AutoReset);
			lock (_workQueue)
			{
				// With more than one pending key, or with this key still pending, new work is
				// refused and null is returned, so at most two requests are pending.
				if (_pendingRequest.Count > 1 || _pendingRequest.ContainsKey(key))
				{
					Trace.TraceError("Revoked: pending queue size: " + _pendingRequest.Count);
					return null; // signal error
				}
				_workQueue.Enqueue(work);
				_pendingRequest.Add(key, new object[] {work, newWaitProcess});
			}
			// Set outside the lock, so the worker's own lock of _workQueue is not contended when
			// it wakes.
			_waitProcess.Set();

			return newWaitProcess;
		}

		/// <summary>
		/// Clears the queue (use with caution!)
		/// </summary>
		public void Clear()
		{
			// Set followed by Reset can leave the worker woken or not.
			lock (_workQueue)
			{
				_workQueue.Clear();
				_pendingRequest.Clear();
			}
			_waitProcess.Set();
			_waitProcess.Reset();
		}

		/// <summary>
		/// Stop the queue and allows cleanup.
		/// </summary>
		public void Stop()
		{
			_stop.Set();
			_waitProcess.Set();
		}

		/// <summary>
		/// Processing
		/// </summary>
		private void ProcessQueueWork()
		{
			// The stop flag is checked once per pass; Stop also sets _waitProcess so a worker
			// waiting there wakes, drains any queued items and then leaves the loop.
			while (!_stop.WaitOne(0, true))
			{
				_waitProcess.WaitOne();
				bool keepProcessing;
				do
				{
					T work = default(T);
					keepProcessing = false;
					lock (_workQueue)
					{
						if (_workQueue.Count > 0)
						{
							work = _workQueue.Dequeue();
							keepProcessing = true;
						}
					}
					if (keepProcessing)
					{
						try
						{
							OnDoWork(new TransmissionQueueEventArgs<T>(work));
						}
						catch (Exception e)
						{
							OnWorkException(new TransmissionQueueExceptionEventArgs(e));
						}
					}
				} while (keepProcessing);
			}
		}

		/// <summary>
		/// An unknown or already finished key gives default(T), which is null for reference types.
		/// </summary>
		public T GetWorkItem(string key)
		{
			lock (_workQueue)
			{
				if (!_pendingRequest.ContainsKey(key))
					return default(T);

				object[] request = _pendingRequest[key];
				return (T) request[0];
			}
		}

		/// <summary>
		/// The key is removed before its handle is set, so the woken caller can queue new work
		/// under the same key right away; an unknown key does nothing.
		/// </summary>
		public void Next(string key)
		{
			object[] request;
			lock (_workQueue)
			{
				if (!_pendingRequest.ContainsKey(key))
					return;

				request = _pendingRequest[key];
				_pendingRequest.Remove(key);
			}
			EventWaitHandle w = (EventWaitHandle) request[1];
			if (w != null) w.Set();
		}

		/// <summary>
		/// Calls the DoWork event.
		/// </summary>
		/// <param name="workEventArgs"></param>
		private void OnDoWork(TransmissionQueueEventArgs<T> workEventArgs)
		{
			if (DoWork != null)
			{
				DoWork(this, workEventArgs);
			}
		}

		/// <summary>
		/// Calls the WorkException event.
		/// </summary>
		/// <param name="workExceptionArgs"></param>
		private void OnWorkException(TransmissionQueueExceptionEventArgs workExceptionArgs)
		{
			if (WorkException != null)
			{
				WorkException(this, workExceptionArgs);
			}
		}
	}
}
