/*
 * Hands out numbered instrument timers from a pool and keeps a reserved subset out of circulation.
 * An initialize call fills the instrument and reserved lists, then queues every non-reserved timer
 * as free. GetFreeTimer then dequeues timers in queue order, and ReleaseTimer puts them back. Each
 * initialize call first empties all three collections, so it replaces the earlier setup rather
 * than adding to it.
 */
namespace Brimerel.MIP.Platform.ExecutionEngine
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Collections.Concurrent;

	public class InstrumentTimerManager
	{
		private readonly List<uint> _instrumentTimers = new List<uint>();
		private readonly List<uint> _reservedTimers = new List<uint>();

		/// <summary>
		/// Free timers leave in first-in first-out order, and released timers join the back.
		/// </summary>
		private ConcurrentQueue<uint> _freeTimers = new ConcurrentQueue<uint>();

		public InstrumentTimerManager()
		{ }

		public IEnumerable<uint> TimersInInstrument => new List<uint>(_instrumentTimers);

		public IEnumerable<uint> ReservedTimers => new List<uint>(_reservedTimers);

		/// <summary>
		/// This is computed lazily on enumeration. Reserved timers count as used because they never
		/// enter the free queue, so with the defaults one GetFreeTimer call makes this yield 1 and
		/// 2.
		/// </summary>
		public IEnumerable<uint> CurrentlyUsedTimers => _instrumentTimers.Except(_freeTimers);

		public IEnumerable<uint> FreeTimers => _freeTimers.ToList();

		/// <summary>
		/// Creates a list of timers and assumes that all timers except
		/// the reserved timer are free. 
		/// </summary>
		/// <param name="numberOfTimers">Total number of timers to use.</param>
		/// <param name="reservedTimer">Timer reserved for system use</param>
		public void InitializeInstrumentTimers(uint numberOfTimers = 5, uint reservedTimer = 1)
		{
			if (numberOfTimers == 0)
			{
				throw new ArgumentOutOfRangeException("Must have at least 1 timer");
			}

			// A reservedTimer of 0 passes this check and is skipped below, which leaves no
			// reserved timer.
			if (numberOfTimers < reservedTimer)
			{
				throw new ArgumentOutOfRangeException("Reserved timer > instrument timers, reserved timer is not in instrumenttimers");
			}

			var instrumentTimers = new List<uint>();

			// Timers are numbered from 1, so the defaults give timers 1 to 5 with 2 to 5 free.
			for (uint i = 1; i <= numberOfTimers; i++)
			{
				instrumentTimers.Add(i);
			}

			var reservedTimers = new List<uint>();

			if (reservedTimer > 0)
			{
				reservedTimers.Add(reservedTimer);
			}

			this.InitializeInstrumentTimers(instrumentTimers, reservedTimers);
		}

		/// <summary>
		/// Manually set the timers used.
		/// </summary>
		public void InitializeInstrumentTimers(IEnumerable<uint> instrumentTimers, IEnumerable<uint> reservedTimers = null)
		{
			if (instrumentTimers == null)
			{
				throw new ArgumentNullException("Instrument timers is null");
			}

			var instTemp = instrumentTimers.Distinct();

			if (reservedTimers != null)
			{
				var reservedTemp = reservedTimers.Distinct();
				// A reserved timer that is not among the instrument timers makes the intersection
				// smaller. This check runs before ClearTimers, so a rejected call leaves the
				// earlier setup in place.
				if (reservedTemp.Intersect(instTemp).Count() != reservedTemp.Count())
				{
					throw new ArgumentOutOfRangeException("Not all reserved timers are among instrument timers");
				}

				this.ClearTimers();

				this._instrumentTimers.AddRange(instTemp);
				this._reservedTimers.AddRange(reservedTemp);

				this._instrumentTimers.Except(this._reservedTimers).ToList().ForEach(s => this._freeTimers.Enqueue(s));
			}
			else
			{
				this.ClearTimers();

				this._instrumentTimers.AddRange(instTemp);

				this._instrumentTimers.ToList().ForEach(s => this._freeTimers.Enqueue(s));
			}
		}

		public bool GetFreeTimer(out uint timer)
		{
			return this._freeTimers.TryDequeue(out timer);
		}

		public bool ReleaseTimer(uint timer)
		{
			// Reserved timers and timers outside the pool are refused with false.
			if (!this._reservedTimers.Contains(timer) &&
				this._instrumentTimers.Contains(timer))
			{
				this._freeTimers.Enqueue(timer);
				return true;
			}

			return false;
		}

		private void ClearTimers()
		{
			this._instrumentTimers.Clear();
			this._reservedTimers.Clear();
			while (!this._freeTimers.IsEmpty)
			{
				this._freeTimers.TryDequeue(out var res);
			}
		}
	}
}
