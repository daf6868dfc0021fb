using System;

namespace CML18_LogExtraction {
    /// <summary>
    /// Class to handle the XModem communication protocol
    /// </summary>
    internal class XModem {

        #region various constant, enums and delegates for the XModem communication

        private int _bufferSize; // save if 128 or 1024 bytes are transmitted
        private byte _number; // the current package number
        private byte[] _buffer; // the buffer of the received data
        private int _numErrors; // the number of errors occured

        // counter of the timeouts while waiting for the start of a packet
        private int _numberOfTimeouts = 0;


        // Various enums for the XModem communication
        
        // Enum of xModem symbols for readability
        public enum XModemSymbols {
            SOH = 0x01,
            STX = 0x02,
            ACK = 0x06,
            NACK = 0x15,
            CAN = 0x18,
            EOT = 0x04,
        }

        // Enum of states in the xModem statemachine
        public enum States {
            Idle,
            ReceiveStart,
            ReceivingNumber,
            ReceivingPacket,
            ReceivingCRC,
            Error
        };

        // Predefinition of delegate methods
        public delegate void ReceiveByteDelegate(byte[] buffer, int offset, int numberOfBytes);
        public delegate void SendByteDelegate(byte b);
        public delegate void ReceivingStartedDelegate();
        public delegate void ReceivingStoppedDelegate(bool error);
        public delegate void PacketReceivedDelegate(int number, byte[] packet);

        #endregion

        #region functions for error and status handling

        public int NumErrors => _numErrors;

        #endregion

        #region variable definition

        private States _state = States.Idle; // the state of the statemachine

        private readonly ushort[] _crc_table = new ushort[256]; // check-table for CRC calculation


        public ReceiveByteDelegate ReceiveBytes {
            set => _receiveBytes = value;
        }
        public SendByteDelegate SendByte {
            set => _sendByte = value;
        }
        private ReceiveByteDelegate _receiveBytes;
        private SendByteDelegate _sendByte;

        #endregion

        #region event and delegate definition

        // Event and method if a xmodem packet was received
        public event PacketReceivedDelegate     PacketReceivedEvent;
        private void RaisePacketReceivedEvent(int number, byte[] packet) {
            PacketReceivedEvent?.Invoke(number, packet);
        }

        // Event and method if xmodem packages are transmitted
        public event ReceivingStartedDelegate   ReceivingStartedEvent;
        private void RaiseReceivingStartedEvent() {
            ReceivingStartedEvent?.Invoke();
        }

        // Event and method if xmodem package reception ends
        public event ReceivingStoppedDelegate   ReceivingStoppedEvent;
        private void RaiseReceivingStoppedEvent(bool error) {
            ReceivingStoppedEvent?.Invoke(error);
        }
        #endregion

        #region initialization functions
        public XModem() {
            // Builds the CRC-16 table with polynomial 0x1021 and initial value 0, MSB first, as
            // XModem-CRC uses.
            for (var i = 0; i < _crc_table.Length; i++) {
                ushort crc = 0;
                var c = (ushort) (i << 8);

                for (var j = 0; j < 8; j++) {
                    if (((crc ^ c) & 0x8000) != 0) {
                        crc = (ushort) ((crc << 1) ^ 0x1021);
                    } else {
                        crc = (ushort) (crc << 1);
                    }

                    c = (ushort) (c << 1);
                }

                _crc_table[i] = crc;
            }
        }

        private void sendNAK() {
            _sendByte((byte)XModemSymbols.NACK);
            // After a NAK the sender repeats the block, so the machine waits for a new start byte.
            _state = States.ReceiveStart;
        }

        private void sendACK() {
            _sendByte((byte)XModemSymbols.ACK);
        }

        private void sendCAN() {
            _sendByte((byte)XModemSymbols.CAN);
        }

        public void Reset() {
            _state = States.Idle; // Set the state to 'Idle'
            _numberOfTimeouts = 0; // Set the number of timeouts to 0
        }
        #endregion

        /// <summary>
        /// The XModem statemachine to **control the transfer**
        /// </summary>
        /// <returns>is True if execution was successful</returns>
        public bool TriggerStatemachine() {
            try {
                switch (_state) {
                    case States.Idle: { //  initialization state
                            // Transmit C
                            _sendByte((byte)'C');
                            _number = 0;

                            _state = States.ReceiveStart;

                            // Start the waiting
                            _numErrors = 0;
                        }
                        break;
                    case States.ReceiveStart: { //Start-Of-Pack or EOT
                            var buffer = new byte[1]; // receive the start character

                            _receiveBytes(buffer, 0, 1);
                            _numberOfTimeouts = 0; // reset the timeouts

                            var c = buffer[0];
                            if (c == (byte)XModemSymbols.SOH) {
                                // SOH starts a 128-byte block and STX starts a 1024-byte block.
                                _bufferSize = 128;
                                _state = States.ReceivingNumber;

                                // Event for the reception
                                RaiseReceivingStartedEvent();
                            } else if ( c == (byte) XModemSymbols.STX) {
                                _bufferSize = 1024;
                                _state = States.ReceivingNumber;

                                // Event for the reception
                                RaiseReceivingStartedEvent(); 

                            } else if (c == (byte)XModemSymbols.EOT) {
                                sendACK(); //send ack back to sender

                                // Event for the end of the Reception
                                RaiseReceivingStoppedEvent(false);

                                // stop the machine
                                _state = States.Idle;
                            } else {
                                sendNAK();
                            }
                        }
                        break;
                    case States.ReceivingNumber: {
                            var buffer = new byte[2];
                            var n = (byte)(_number + 1);

                            _receiveBytes(buffer, 0, 2);

                            // The second byte must be the one's complement of the block number.
                            // For example, 0x01 must be followed by 0xFE.
                            if ((buffer[0] ^ buffer[1]) == 0xff) {
                                // A repeat of the last block, sent again because its ACK was
                                // lost, is read, acknowledged and dropped. Any other number except
                                // the next expected one aborts the transfer.
                                if (buffer[0] == n) {
                                    _number = n;
                                    _state = States.ReceivingPacket;
                                } else if (buffer[0] == _number) {
                                    _receiveBytes(new byte[_bufferSize + 2], 0, _bufferSize + 2);
                                    sendACK();
                                    _state = States.ReceiveStart;
                                } else {
                                    _state = States.Error;
                                }
                            } else {
                                _numErrors++;
                                sendNAK();
                            }
                        }
                        break;
                    case States.ReceivingPacket: {
                            _buffer = new byte[_bufferSize];

                            _receiveBytes(_buffer, 0, _bufferSize); // data packet
                            _state = States.ReceivingCRC;
                        }
                        break;
                    case States.ReceivingCRC: {
                            var rxBytesCRC = new byte[2];

                            _receiveBytes(rxBytesCRC, 0, 2); // CRC bytes MSB first
                            // Calculate CRC;
                            var crcCalc = calculateCRC(_buffer);
                            var crcRead = (ushort)((rxBytesCRC[0] << 8) | (rxBytesCRC[1]));

                            if (crcRead != crcCalc) {
                                sendNAK();
                                _state = States.ReceiveStart;
                                // The number is rolled back so the repeated block is accepted as
                                // the expected next number.
                                _number--;
                            } else {
                                sendACK();
                                RaisePacketReceivedEvent(_number, _buffer); // Raise the event on a packet was received successfully
                                _state = States.ReceiveStart; 
                            }
                        }
                        break;
                    case States.Error: 
                        sendCAN();

                        RaiseReceivingStoppedEvent(true); // Raise the error event
                        _state = States.Idle;
                        _numErrors++;
                        break;
                    default:
                        _state = States.Error;
                        break;
                }
            }
            catch (TimeoutException) {
                _numberOfTimeouts++;

                // Only timeouts while waiting for a start byte count towards aborting. Other
                // timeouts before the first block restart from Idle, which sends a fresh 'C'; later
                // ones send a NAK, so the sender repeats its block.
                if (_state == States.ReceiveStart && _numberOfTimeouts > 5) {
                    sendCAN();
                    _numErrors++;
                    return false;
                }

                // A block cut short has already taken its number, which is given back.
                if (_state == States.ReceivingPacket || _state == States.ReceivingCRC) {
                    _number--;
                }

                if (_number == 0) {
                    _state = States.Idle;
                } else {
                    sendNAK();
                }
            }

            // More than 10 errors in one transfer cancels it. Idle resets the count.
            if (_numErrors > 10) {
                sendCAN();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Calculate the **CRC+16-check value**
        /// </summary>
        /// <param name="data"> the data as a byte array</param>
        /// <returns>the calculated CRC-16 value</returns>
        private ushort calculateCRC(byte[] data) {
            ushort crc = 0;
            // calculate the crc using the pre-calculated lookup table
            foreach (var aktByte in data) {
                // Table-driven CRC, one byte per step: the high byte of the CRC, XORed with the
                // data byte, selects the table entry.
                crc = (ushort) ((crc << 8) ^ _crc_table[((crc >> 8) ^ (aktByte & 0xFF))]);
            }

            return crc;
        }
    }
}
