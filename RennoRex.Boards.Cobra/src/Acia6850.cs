using System;
using System.Collections.Generic;
using RennoRex.Machine.Scheduling;

namespace RennoRex.Boards.Cobra
{
    /// <summary>
    /// MC6850 / 68B50 Asynchronous Communications Interface Adapter.
    ///
    /// The board's CPUs command and read the LaserDisc through this chip: a byte
    /// the CPU writes is handed on through <see cref="Transmitted"/>; a byte the
    /// disc sends comes in through <see cref="Deliver"/> and arrives one
    /// character time after the previous one.
    ///
    /// <para>
    /// Two channels with very different needs. The <b>receive</b> side emulates
    /// overrun exactly: if the CPU has not read the previous byte by the time
    /// the next one arrives, <c>SR</c> overrun is set. The <b>transmit</b> side
    /// is deliberately forgiving: bytes written while one is still being shifted
    /// out are queued rather than lost, so the handshake cannot desync.
    /// </para>
    /// </summary>
    public sealed class Acia6850
    {
        public Acia6850(MachineScheduler machine)
        {
            _machine = machine ?? throw new ArgumentNullException(nameof(machine));
            _rxEvent = new TimedEvent("acia.rx", OnArrival);
            _txEvent = new TimedEvent("acia.tx", OnTransmitDone);
        }

        private readonly MachineScheduler _machine;
        private readonly TimedEvent _rxEvent;
        private readonly TimedEvent _txEvent;

        // ------------------------------------------------------------------
        // Register-level interface (called from the CPU's memory callbacks)
        // ------------------------------------------------------------------

        /// <summary>
        /// Time to shift one character in or out, in picoseconds (about 2.08 ms).
        /// </summary>
        public long CharacterTimePs { get; set; } = 2083333333L;

        // ------------------------------------------------------------------
        // CPU side
        // ------------------------------------------------------------------

        /// <summary>Level of the IRQ line from this chip.</summary>
        public Action<bool>? IrqChanged { get; set; }

        /// <summary>A byte the CPU has shifted out of TDR.</summary>
        public Action<byte>? Transmitted { get; set; }

        public long BytesReceived { get; private set; }
        public long BytesTransmitted { get; private set; }
        public long Overruns { get; private set; }
        public long DataReads { get; private set; }

        /// <summary>Bytes delivered but not yet shifted into the receive register.</summary>
        public int InFlight => _line.Count;

        public bool IrqOutput => _irq;
        public byte Control => _control;

        private byte _control;
        private byte _rdr;
        private bool _rdrf;
        private bool _ovrn;
        private bool _irq;

        // Queue of (value, scheduled-arrival-time).
        private readonly Queue<(byte Value, long ArrivalPs)> _line = new();
        /// <summary>
        /// Half of MinValue lets the first Deliver add CharacterTimePs without overflow, so
        /// earliestPs decides the first arrival.
        /// </summary>
        private long _lastArrivalPs = long.MinValue / 2;

        // Transmit side: queueing rather than overrun.
        private readonly Queue<byte> _txQueue = new();
        private bool _tdre = true;
        public void Reset()
        {
            _line.Clear();
            _txQueue.Clear();
            _control = 0;
            _rdr = 0;
            _rdrf = _ovrn = false;
            _tdre = true;
            _lastArrivalPs = long.MinValue / 2;
            BytesReceived = BytesTransmitted = Overruns = DataReads = 0;
            // Drops the IRQ line if it was high before the reset.
            UpdateIrq();
        }

        public byte ReadStatus()
        {
            byte s = 0;
            if (_rdrf) s |= StatusRdrf;
            if (_tdre) s |= StatusTdre;
            if (_ovrn) s |= StatusOvrn;
            if (_irq) s |= StatusIrq;
            return s;
        }

        /// <summary>
        /// CR1..CR0 = 11 is master reset. Otherwise the value is stored as is;
        /// the divider bits do not change the timing.
        /// </summary>
        public void WriteControl(byte v)
        {
            if ((v & 0x03) == 3)
            {
                _rdrf = _ovrn = false;
                _tdre = true;
                _txQueue.Clear();
                _machine.Cancel(_txEvent);
                // Only CR1..CR0 are kept, so bit 7 is cleared and the IRQ drops. The receive line
                // and RDR are left as they are.
                _control = (byte)(v & 0x03);
            }
            else
            {
                _control = v;
            }
            UpdateIrq();
        }

        public byte ReadData()
        {
            DataReads++;
            byte v = _rdr;
            // One data read clears both RDRF and overrun.
            _rdrf = false;
            _ovrn = false;
            UpdateIrq();
            return v;
        }

        public void WriteData(byte v)
        {
            // A write while a byte is still shifting is only queued. The byte in flight also sits
            // in the queue, so nothing is dropped and the order is kept.
            if (!_tdre || _txEvent.IsScheduled)
            {
                _txQueue.Enqueue(v);
                return;
            }
            _tdre = false;
            _txQueue.Enqueue(v);
            // The first byte leaves through Transmitted one character time after the write, not at
            // once.
            _machine.Schedule(_txEvent, CharacterTimePs);
        }

        private void OnTransmitDone()
        {
            if (_txQueue.Count > 0)
            {
                byte v = _txQueue.Dequeue();
                BytesTransmitted++;
                Transmitted?.Invoke(v);
            }
            // TDRE stays clear until the whole queue has drained, so status never reports an empty
            // transmitter while bytes wait.
            if (_txQueue.Count > 0) _machine.Schedule(_txEvent, CharacterTimePs);
            else _tdre = true;
        }

        // ------------------------------------------------------------------
        // Link side
        // ------------------------------------------------------------------

        /// <summary>
        /// Accept a byte from the LaserDisc, to arrive no earlier than
        /// <paramref name="earliestPs"/> on the disc's own timeline.
        /// </summary>
        public void Deliver(byte value, long earliestPs)
        {
            // Arrivals are spaced at least one character time apart. With the previous arrival at
            // 10,000,000,000 ps and earliestPs 11,000,000,000, the byte lands at 12,083,333,333.
            long at = Math.Max(earliestPs, _lastArrivalPs + CharacterTimePs);
            at = Math.Max(at, _machine.CurrentTimePs);       // never in the past
            _lastArrivalPs = at;
            _line.Enqueue((value, at));
            // Only an empty line needs scheduling. Otherwise OnArrival schedules each following
            // head in turn.
            if (_line.Count == 1) ScheduleHead();
        }

        private void ScheduleHead()
        {
            if (_line.Count == 0) return;
            long due = _line.Peek().ArrivalPs - _machine.CurrentTimePs;
            _machine.Schedule(_rxEvent, Math.Max(0, due));
        }

        private void OnArrival()
        {
            if (_line.Count == 0) return;
            var (value, _) = _line.Dequeue();
            BytesReceived++;
            // The new byte still replaces the unread one in RDR. OVRN then stays set until the
            // next ReadData.
            if (_rdrf)
            {
                // The CPU never read the last byte: SR overrun.
                _ovrn = true;
                Overruns++;
            }
            _rdr = value;
            _rdrf = true;
            UpdateIrq();
            ScheduleHead();
        }

        private void UpdateIrq()
        {
            // Only the receive side drives the IRQ, gated by control bit 7. The transmit side
            // never raises it.
            bool want = (_control & 0x80) != 0 && (_rdrf || _ovrn);
            // IrqChanged fires only on a change of level, never for a repeated one.
            if (want == _irq) return;
            _irq = want;
            IrqChanged?.Invoke(want);
        }

        // Status register, bit layout as on the real chip.
        public const byte StatusRdrf = 0x01;
        public const byte StatusTdre = 0x02;
        public const byte StatusDcd = 0x04;
        public const byte StatusCts = 0x08;
        public const byte StatusFe = 0x10;
        public const byte StatusOvrn = 0x20;
        public const byte StatusPe = 0x40;
        public const byte StatusIrq = 0x80;
    }
}
