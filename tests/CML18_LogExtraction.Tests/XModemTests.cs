using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CML18_LogExtraction.Tests {
    /// <summary>
    /// The receiving rules of the XModem machine, with the line scripted through its delegates.
    /// </summary>
    public class XModemTests {
        private const byte SOH = 0x01, EOT = 0x04, ACK = 0x06, NAK = 0x15, CAN = 0x18;

        private readonly Queue<byte> _line = new Queue<byte>();
        private readonly List<byte> _sent = new List<byte>();
        private readonly List<bool> _stopped = new List<bool>();
        private readonly XModem _xmodem;

        public XModemTests() {
            _xmodem = new XModem {
                // An empty line is a timeout, as CML18.ReadBytes reports it.
                ReceiveBytes = (buffer, offset, count) => {
                    for (var i = 0; i < count; i++) {
                        if (_line.Count == 0) {
                            throw new TimeoutException();
                        }
                        buffer[offset + i] = _line.Dequeue();
                    }
                },
                SendByte = _sent.Add
            };
            _xmodem.ReceivingStoppedEvent += _stopped.Add;
        }

        private void Receive(params IEnumerable<byte>[] parts) {
            foreach (var b in parts.SelectMany(part => part)) {
                _line.Enqueue(b);
            }
        }

        // Triggers until the transfer stops or the machine gives up; returns the last result.
        private bool TriggerUntilStopped() {
            // Fifty triggers bound the loop, so a machine that never stops fails the test instead
            // of hanging it.
            for (var i = 0; i < 50; i++) {
                if (!_xmodem.TriggerStatemachine()) {
                    return false;
                }
                if (_stopped.Count > 0) {
                    return true;
                }
            }
            throw new InvalidOperationException("The transfer did not stop.");
        }

        [Fact]
        public void ABlockWithAWrongCrcIsNakedAndTheResentBlockAccepted() {
            var packets = new List<int>();
            _xmodem.PacketReceivedEvent += (number, data) => packets.Add(number);
            // The CRC of 128 zero bytes is 0.
            Receive(new byte[] { SOH, 1, 0xFE }, new byte[128], new byte[] { 0, 1 },
                new byte[] { SOH, 1, 0xFE }, new byte[128], new byte[] { 0, 0 },
                new[] { EOT });

            Assert.True(TriggerUntilStopped());

            // 'C' asks for CRC blocks. The corrupted CRC gets a NAK, and the resent block and the
            // EOT each get an ACK.
            Assert.Equal(new byte[] { (byte)'C', NAK, ACK, ACK }, _sent);
            Assert.Equal(new[] { 1 }, packets);
            Assert.Equal(new[] { false }, _stopped);
            // A block that is resent after a NAK does not count as an error.
            Assert.Equal(0, _xmodem.NumErrors);
        }

        [Fact]
        public void ATimeoutAfterABlockAsksForTheNextBlockAgain() {
            var packets = new List<int>();
            _xmodem.PacketReceivedEvent += (number, data) => packets.Add(number);
            // The third byte is 255 minus the block number, here 0xFE for block 1.
            Receive(new byte[] { SOH, 1, 0xFE }, new byte[128], new byte[] { 0, 0 });
            for (var i = 0; i < 6; i++) { // 'C', block 1 in four steps, and a timeout
                Assert.True(_xmodem.TriggerStatemachine());
            }
            Receive(new byte[] { SOH, 2, 0xFD }, new byte[128], new byte[] { 0, 0 }, new[] { EOT });

            Assert.True(TriggerUntilStopped());

            // This NAK answers the timeout, not a bad block.
            Assert.Equal(new byte[] { (byte)'C', ACK, NAK, ACK, ACK }, _sent);
            Assert.Equal(new[] { 1, 2 }, packets);
            Assert.Equal(new[] { false }, _stopped);
        }

        [Fact]
        public void AnOutOfSequenceBlockIsCancelled() {
            Receive(new byte[] { SOH, 2, 0xFD }, new byte[128], new byte[] { 0, 0 });

            TriggerUntilStopped();

            // Block 2 arriving before block 1 is cancelled rather than asked for again, counts as
            // one error and reports true when receiving stops.
            Assert.Equal(new byte[] { (byte)'C', CAN }, _sent);
            Assert.Equal(new[] { true }, _stopped);
            Assert.Equal(1, _xmodem.NumErrors);
        }

        [Fact]
        public void SixTimeoutsBeforeTheFirstBlockCancel() {
            // Six 'C' requests go unanswered. The seventh step sends CAN, returns false and raises
            // no stop event.
            Assert.False(TriggerUntilStopped());

            Assert.Equal(Enumerable.Repeat((byte)'C', 6).Append(CAN), _sent);
            Assert.Empty(_stopped);
        }
    }
}
