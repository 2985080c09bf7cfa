/*
 * Talks to a dispensing device over a serial byte protocol. It sends numbered set and get
 * commands, parses the replies and unsolicited events byte by byte, and exposes the results as
 * fields, a constants snapshot and a NewAction event. A request builds a frame in
 * OutportSetCommand or OutportGetCommand, raises m_isBusy and hands the frame to IoPort with a
 * timeout. ParseNewData drains the port FIFO into Parse1Byte, which routes bytes into DevIn or
 * DevEvent, checks the XOR block check and calls ParserReady to decode fields into m_EvtArgs. A
 * following RDY clears busy and raises NewAction. Callers serialize through WaitReady, which spins
 * on m_isBusy and reports any error left by the parser, a NAK or the watchdog exactly once.
 */
using System;
using System.Text;
using System.Threading;

namespace BRAND
{
public class BrandBDivDevice : BrandDevice
{

	/// <summary>
	/// Chooses which decoded value a GET_KEYS or GET_ROM_DATA reply places in m_EvtArgs and which
	/// EventType it reports. GetSerialNumber, GetUCAL and similar methods set it before sending,
	/// and it stays until the next one overwrites it.
	/// </summary>
	protected BDivCallback  m_BDivCallback;

	BDivConstants		m_Constants;
	/// <summary>
	/// Firmware version parts, one reply byte each; GetFirmware(out) combines main and sub as main
	/// + sub/100.
	/// </summary>
	ushort				m_FwAAE_main;
	ushort				m_FwAAE_sub;
	ushort				m_FwWAM_main;
	ushort				m_FwWAM_sub;
	/// <summary>
	/// Nominal volume in whole units (10, 25, 50 or 100), taken from the system word in the
	/// GET_KEYS reply; the calibration values are offsets added to it.
	/// </summary>
	ushort				m_Nennvolumen;
	/// <summary>
	/// Auto power-off in minutes; the device reports quarter minutes, divided by 4 on decode.
	/// </summary>
	ushort				m_APO;
	/// <summary>
	/// m_GLPy already has 2000 added on decode, while m_GLPy0 is kept raw and gets the offset only
	/// when Constants is built.
	/// </summary>
	short				m_GLPm;
	short				m_GLPy;
	short				m_GLPm0;
	short				m_GLPy0;
	ushort				m_Lifespan;
	string				m_SerialNumber;
	string				m_PANumber;
	string				m_BCalDate;
	/// <summary>
	/// Address and length reported by GET_TRANSFER; m_TransferLen bounds how many bytes a later
	/// GET_MEMORY reply copies into m_Memory.
	/// </summary>
	ushort				m_TransferAdr;
	ushort				m_TransferLen;
	/// <summary>
	/// Volumes in thousandths as sent by the device; readers divide by 1000.0, e.g. 12345 becomes
	/// 12.345.
	/// </summary>
	uint				m_ActualVolume;
	uint				m_UndoVolume;
	short				m_PistonPos;
	short				m_SensorPos;
	/// <summary>
	/// Signed calibration offsets in thousandths of a volume unit; decoded from 16-bit words via a
	/// short cast, so 0xFF88 becomes -120.
	/// </summary>
	short				m_UserCAL;
	short				m_ServiceCAL;
	short				m_FactoryCAL;
	/// <summary>
	/// True while a command or event is in flight. Sending and ACK/EVT set it; RDY and the error
	/// and timeout resets clear it. WaitReady spins until it is false.
	/// </summary>
	bool				m_isBusy;
	/// <summary>
	/// Zero means no error. ParserError and Timeout set it, each send clears it, and WaitReady
	/// reports and clears it once.
	/// </summary>
	ushort				m_Error;
	ushort				m_CmdCode;
	/// <summary>
	/// True from an EVT byte until its RDY; while set, incoming bytes go to DevEvent instead of
	/// DevIn.
	/// </summary>
	bool				fEVENT;
	// Anzahl aktiver Requests in der Kommandoschnittstelle (Applikation)
	int					m_nRequests;
	/// <summary>
	/// Timeout in milliseconds handed to the port watchdog when an ACK arrives, so the RDY has to
	/// follow within it.
	/// </summary>
	uint				m_TimeOutRDY;

#region Structures
	//Byte-Strukturen
	protected class GetCmd
	{
		/// <summary>
		/// Set by the parser: SET on ACK, GET when STX follows an ACK, EVENT when STX comes without
		/// one.
		/// </summary>
		public ReplyType    Reply;
		/// <summary>
		/// Decimal command digits received before '=', accumulated as Code*10 + digit; "12" gives
		/// 1*10 + 2 = 12.
		/// </summary>
		public short	    Code;
		/// <summary>
		/// Number of argument characters stored; when it reaches Arguments.Length, the next byte is
		/// an overflow error.
		/// </summary>
		public int		    Count;
		public byte[]	    Arguments;

		public bool		    fArgs;
		public bool		    fACK;
		public bool		    fSTX, fETX;
		/// <summary>
		/// Running XOR seeded with 0x03 over the code digits, the '=' and the argument characters;
		/// it is compared with the byte after ETX.
		/// </summary>
		public byte		    bBCC;
		
		public void Clear()
		{
			fArgs = fACK = fSTX = fETX = false;
			Reply = ReplyType.REPLY_NONE;
			bBCC = 0x03;
			Count = Code = 0;
			// Allocates 2048 bytes only when no buffer exists; otherwise it keeps the existing
			// buffer and its size.
			if ( Arguments is null ) Arguments = new byte[2048];
			else Arguments.Initialize();
		}

		/// <summary>
		/// The size caps argument characters, not decoded bytes: each decoded byte takes two hex
		/// characters.
		/// </summary>
		public GetCmd (uint size)
		{
		    Arguments = new byte[size];
		
            fArgs = fACK = fSTX = fETX = false;
            Reply = ReplyType.REPLY_NONE;
            bBCC = 0x03;
            Count = Code = 0;
        }
    };

	#endregion Structures

	/// <summary>
	/// Staging buffer shared by the Write methods and SetMemory/SetFlash, which read it, and by the
	/// GET_MEMORY decode, which writes it.
	/// </summary>
	byte[]				m_Memory = new byte[1030];	

	/// <summary>
	/// Separate buffers let an event block arrive without overwriting a partly received reply.
	/// </summary>
	protected GetCmd    DevIn;     // Empfangsbuffer für Rückgabewerte
	protected GetCmd    DevEvent;  // Empfangsbuffer für Ereignisse

	//Events
	protected BDivEventArgs     m_EvtArgs;
	public event EventHandler<BDivEventArgs> NewAction;
	/// <summary>
	/// Copies the delegate to a local so an unsubscribe between check and call cannot null it. The
	/// same m_EvtArgs instance is passed every time, and its EventType is reset to CB_NONE right
	/// after the handlers return.
	/// </summary>
	protected virtual void OnNewAction(BDivEventArgs e)
	{
		EventHandler<BDivEventArgs> handler = NewAction;
		if (handler != null)
		{
			handler(this, e);
		}
	}

	/// <summary>
	/// Sizes the reply buffer at 4096 and the event buffer at 256 characters; IoPort stays null
	/// until Connect provides one.
	/// </summary>
	protected void CreateBDiv()
	{
		DevIn = new GetCmd (4096);
		DevEvent = new GetCmd (256);
		m_EvtArgs = new BDivEventArgs ();
		m_Type = DeviceId.DTYP_BDiv;
        UCAL = 0;
		SCAL = 0;
		m_FactoryCAL = 0;
		m_Error = 0;
		IoPort = null;
	}

	//Konstruktoren - nach Connection senden und empfangen.
	public BrandBDivDevice()
	{
		CreateBDiv ();
	}

	/// <summary>
	/// Connects, then gives the port a reference back to this device if Connect produced one.
	/// </summary>
	public BrandBDivDevice (string port)
	{
		CreateBDiv ();
		Connect (port);

		if ( IoPort != null ) IoPort.Device = this;		
	}

	public string SerialNumber
	{
		get => m_SerialNumber;
	    set => m_SerialNumber = value;
	}

	public short UCAL
	{
		get => m_UserCAL;
	    set => m_UserCAL = value;
	}

	public short SCAL
	{
		get => m_ServiceCAL;
	    set => m_ServiceCAL = value;
	}

	public short FCAL
	{
		get => m_FactoryCAL;
	}

	/// <summary>
	/// Parallel to NV_wSYSTEM: SetDeviceType finds a name's index here and sends the system word at
	/// the same index.
	/// </summary>
	public static string[] NV_Types = new string[]
		{ "NV10", "NV25", "NV50", "NV100" };


	public static short[] NV_wSYSTEM  = new short[]
		{ (short) BDivTypes.NV10, (short) BDivTypes.NV25, (short) BDivTypes.NV50,(short) BDivTypes.NV100 };

	/// <summary>
	/// Tests the type bits in a fixed order, and the first hit wins: 0x0042 has both the NV10 and
	/// NV50 bits and yields "NV10". A word with none of them yields an empty string.
	/// </summary>
	public static string TypBezeichner(ushort g_wSYSTEM)
	{
		if((g_wSYSTEM & (ushort)BDivTypes.NV10) > 0)    return "NV10";
		if((g_wSYSTEM & (ushort) BDivTypes.NV25) > 0)   return "NV25";
		if((g_wSYSTEM & (ushort) BDivTypes.NV50) > 0)   return "NV50";
		if((g_wSYSTEM & (ushort) BDivTypes.NV100) > 0)  return "NV100";
		return string.Empty;
	}

	/// <summary>
	/// Later matches overwrite earlier ones, so the last set bit wins, unlike TypBezeichner: 0x0042
	/// gives 50. With Mikroliter, 25 becomes 25000.
	/// </summary>
	public static uint Nennvolumen(ushort g_wSYSTEM, bool Mikroliter)
	{
		uint V = 0;
		if((g_wSYSTEM & (ushort) BDivTypes.NV10) > 0)   V = 10;
		if((g_wSYSTEM & (ushort) BDivTypes.NV25) > 0)   V = 25;
		if((g_wSYSTEM & (ushort) BDivTypes.NV50) > 0)   V = 50;
		if((g_wSYSTEM & (ushort) BDivTypes.NV100) > 0)  V = 100;
		if(Mikroliter) V *= 1000;
		return V;
	}

	/// <summary>
	/// Bit 0x10 of the system word selects three decimals; otherwise two.
	/// </summary>
	public static int Nachkommastellen(ushort g_wSYSTEM)
	{
		if((g_wSYSTEM & 0x10) > 0) return 3;
		return 2;
	}

	public static bool VarHysterese(ushort g_wSYSTEM)
	{
		return((g_wSYSTEM & 0x20) > 0);
	}

	/// <summary>
	/// Stops the watchdog before clearing, so any parser reset also cancels a pending RDY timeout.
	/// </summary>
	protected void ParserReset(GetCmd In)
    {
        IoPort.StopWatchdog ();
		In.Clear();
	}

	/// <summary>
	/// Arguments arrive as uppercase ASCII hex, two characters per byte. n and off count bytes and
	/// are doubled to character positions, and the value is read most significant first. With n=2,
	/// off=1, characters 2..5 "0A1F" give 0x0A1F = 2591.
	/// </summary>
	public uint ReadGetArgument(byte[] reply, int n, int off)
	{
		uint nVal = 0;
		n <<= 1;
		off <<= 1;

		for(int i = off; i < (off + n); i++)
		{
			nVal *= 16;
			nVal += (uint) "0123456789ABCDEF".IndexOf(Convert.ToChar(reply[i]));
		}
		return nVal;
	}

	/// <summary>
	/// Decodes up to n hex-encoded bytes as characters and stops early at a 0xFF byte.
	/// </summary>
	public string ReadStringArgument(byte[] reply, int n, int off)
	{
		byte u;
		StringBuilder Val = new StringBuilder(n);
		for(int i = 0; i < n; i++)
		{
			if ((u = (byte) ReadGetArgument(reply, 1, i + off)) == 0xff) break;
			Val.Append(Convert.ToChar(u)); 
		}
		return Val.ToString();
	}

	/// <summary>
	/// Runs only after the block check matches. It stores decoded fields and fills m_EvtArgs;
	/// NewAction is raised later, when RDY arrives.
	/// </summary>
	protected void ParserReady(GetCmd In)
	{
		int i;
		uint u;

		switch(In.Reply)
		{
			case ReplyType.REPLY_SET:
				m_EvtArgs.EventType = BDivCallback.CB_SettingDone;
				Console.WriteLine("Set FFFF: {0}", (ushort) ReadGetArgument(new byte[] {0x46,0x46,0x46,0x46},2,0));
				break;
			
			case ReplyType.REPLY_GET:
				switch(In.Code)
				{
					case (int) BDivCodes.GET_FIRMWARE:
						// Four single bytes: main and sub for one firmware part, then main and sub
						// for the other.
						m_FwAAE_main = (ushort) ReadGetArgument(In.Arguments, 1, 0);
						m_FwAAE_sub = (ushort) ReadGetArgument(In.Arguments, 1, 1);
						m_FwWAM_main = (ushort) ReadGetArgument(In.Arguments, 1, 2);
						m_FwWAM_sub = (ushort) ReadGetArgument(In.Arguments, 1, 3);
						Console.WriteLine("Firmware AAE:{0}.{1:N2}; WAM:{2}.{3:N2}", m_FwAAE_main, m_FwAAE_sub, m_FwWAM_main, m_FwWAM_sub);
						m_EvtArgs.EventType = BDivCallback.CB_Firmware;
						break;

					case (int) BDivCodes.GET_KEYS:
						// GET_KEYS layout in bytes: 0-1 hysteresis key, 2-3 system word, 4-5
						// service, 6-7 factory and 8-9 user calibration, 10-11 APO quarter
						// minutes, 12 GLP year, 13 GLP month, 14-15 lifespan.
						Key2Hyst((ushort) ReadGetArgument(In.Arguments, 2, 0));
						UInt16 sys_type = (ushort) ReadGetArgument(In.Arguments, 2, 2);
						m_Nennvolumen = (ushort) Nennvolumen(sys_type, false);
						Console.WriteLine("Typ:{0} ml; Dezimalstellen:{1};", TypBezeichner(sys_type), Nachkommastellen(sys_type));
						m_FactoryCAL = (short) ReadGetArgument(In.Arguments, 2, 6);
						SCAL  = (short) ReadGetArgument(In.Arguments, 2, 4);
						UCAL = (short) ReadGetArgument(In.Arguments, 2, 8);
						Console.WriteLine("Kalibrierung\nBrand:{0}; Service:{1}; User:{2}", m_FactoryCAL, SCAL, UCAL);
						// Quarter minutes to minutes, the inverse of SetAPO: a raw 40 gives 10.
						m_APO = (ushort) ((ushort) ReadGetArgument(In.Arguments, 2, 10) / 4);
						m_GLPm = (short) ReadGetArgument(In.Arguments, 1, 13);
						m_GLPy = (short) ((byte) ReadGetArgument(In.Arguments, 1, 12) + 2000);
						Console.WriteLine("APO: {0} min\nGLP: {1}.{2}", m_APO, m_GLPm, m_GLPy);
						m_Lifespan = (ushort) ReadGetArgument(In.Arguments, 2, 14);
						Console.WriteLine("Lebensdauer: {0} Meter", m_Lifespan);
						// One reply feeds several requests; m_BDivCallback picks the value. For
						// CB_UserCAL, an offset of -120 on nominal 25 gives -120/1000 + 25 =
						// 24.88.
						switch(m_BDivCallback)
						{
							case BDivCallback.CB_DeviceType:
								m_EvtArgs.dValue = m_Nennvolumen;
								break;
							case BDivCallback.CB_UserCAL:
								m_EvtArgs.dValue = (double) m_UserCAL / 1000 + m_Nennvolumen;
								break;
							case BDivCallback.CB_FactoryCAL:
								m_EvtArgs.dValue = (double) m_FactoryCAL / 1000 + m_Nennvolumen;
								break;
							case BDivCallback.CB_ServiceCAL:
								m_EvtArgs.dValue = (double) m_ServiceCAL / 1000 + m_Nennvolumen;
								break;
							case BDivCallback.CB_AutoPowerOffTime:
								m_EvtArgs.dValue = m_APO;
								break;
							case BDivCallback.CB_GoodLaboratoryPraxis:
								m_EvtArgs.sValue = m_GLPm.ToString() + "-" + Convert.ToString(m_GLPy);
								break;
							case BDivCallback.CB_Lifespan:
								m_EvtArgs.dValue = m_Lifespan;
								break;
						}
						// GetLongTermValues does not set m_BDivCallback, so its reply reports
						// whatever selection was made last.
						m_EvtArgs.EventType = m_BDivCallback;
						break;

					case (int) BDivCodes.GET_PISTON:
						// Sensor value first, then piston, also joined as "sensor;piston" in
						// sValue.
						m_SensorPos = (short) ReadGetArgument(In.Arguments, 2, 0);
						m_PistonPos = (short) ReadGetArgument(In.Arguments, 2, 2);
						Console.WriteLine("Sensor: {0}; Kolben: {1}", m_SensorPos, m_PistonPos);
						m_EvtArgs.EventType = BDivCallback.CB_GetSensorAndPiston;
						m_EvtArgs.sValue = m_SensorPos.ToString() + ";" + m_PistonPos.ToString();
						break;

					// EventType is not set here; GetUndoVolume sets CB_UndoVolume before sending.
					case (int) BDivCodes.GET_UNDO_VOLUME:
						m_UndoVolume = ReadGetArgument(In.Arguments, 4, 0);
						m_EvtArgs.dValue = m_UndoVolume / 1000.0;
						Console.WriteLine("Undo Volumen: {0}", m_UndoVolume);
						break;

					// Both codes carry one 4-byte volume in thousandths and share this decode.
					case (int) BDivCodes.GET_AND_ZERO:
					case (int) BDivCodes.GET_TIT_VOLUME:
						m_EvtArgs.EventType = BDivCallback.CB_TitrationVolume;
						m_ActualVolume = ReadGetArgument(In.Arguments, 4, 0);
						m_EvtArgs.dValue = m_ActualVolume / 1000.0;
						Console.WriteLine("Titriervolumen: {0}", m_ActualVolume);
						break;

					case (int) BDivCodes.GET_TRANSFER:
						m_TransferAdr = (ushort) ReadGetArgument (In.Arguments, 2, 0);
						m_TransferLen = (ushort) ReadGetArgument (In.Arguments, 2, 2);
						Console.WriteLine("Adr: 0x{0:X4}, Len:{1} = 0x{1:X4}", m_TransferAdr, m_TransferLen);
						break;

					case (int) BDivCodes.GET_MEMORY:
						// Copies as many bytes as the last GET_TRANSFER reported, so that reply
						// has to be parsed first, as GetMemory arranges.
						for(i = 0; i < m_TransferLen; i++)
						{
							m_Memory[i] = (byte) ReadGetArgument(In.Arguments, 1, i);
							Console.Write("{0},",m_Memory[i]);
						}
						Console.WriteLine(" - GetMemory {0}", m_TransferLen);
						break;

					// ROM layout in bytes: 2 and 3 base GLP month and year, 4-13 serial number,
					// 14-23 PA number, 24-35 calibration date. Each text stops at 0xFF, and
					// trailing NUL and 'ÿ' are trimmed from the first two.
					case (int) BDivCodes.GET_ROM_DATA:
						var text = new StringBuilder(40);
						for(i = 0; i < 10; i++)
						{
							if((u = ReadGetArgument(In.Arguments, 1, i + 4)) == 0xff) break;
							text.Append(Convert.ToChar(u)); 
						}
						m_SerialNumber = text.ToString().TrimEnd('\0', 'ÿ');
						text.Remove (0, text.Length);
						for(i = 0; i < 10; i++)
						{
							if((u = ReadGetArgument(In.Arguments, 1, i + 14)) == 0xff) break;
							text.Append(Convert.ToChar(u)); 
						}
						m_PANumber = text.ToString().TrimEnd('\0', 'ÿ');
						text.Remove (0, text.Length);
						for(i = 0; i < 12; i++)
						{
							if((u = ReadGetArgument(In.Arguments, 1, i + 24)) == 0xff) break;
							text.Append(Convert.ToChar(u)); 
						}
						m_BCalDate = text.ToString();
						m_GLPm0 = (short) ReadGetArgument(In.Arguments,1,2);
						m_GLPy0 = (short) ReadGetArgument(In.Arguments,1,3);
						m_EvtArgs.EventType = m_BDivCallback;
						m_EvtArgs.sValue = m_SerialNumber;
						Console.WriteLine("Seriennummer = {0}", m_SerialNumber);
						break;

					// Builds "text;byte;volume;accu;GLP" from the reply: up to 9 text bytes, byte
					// 10, a 4-byte volume at 11 and a signed 2-byte value at 15, both in
					// thousandths, and month-year from bytes 18 and 17, or "Off" when both are
					// zero.
					case (int) BDivCodes.GET_DBL_CLICK:
						Console.WriteLine("GetDblClick");
						m_EvtArgs.EventType = BDivCallback.CB_GetDblClick;
						m_EvtArgs.sValue = ReadStringArgument(In.Arguments, 9, 0);
						m_EvtArgs.sValue += ";" + Convert.ToString((byte) ReadGetArgument(In.Arguments, 1, 10));
						m_EvtArgs.dValue = ReadGetArgument(In.Arguments, 4, 11)/1000.0;
						m_EvtArgs.sValue += ";" + m_EvtArgs.dValue.ToString ("F3");
						m_EvtArgs.sValue += ";" + ((short) ReadGetArgument(In.Arguments, 2, 15)/1000.0).ToString ("F3"); // accu
						if(ReadGetArgument(In.Arguments, 2, 17) == 0)
							m_EvtArgs.sValue += ";Off";
						else
							m_EvtArgs.sValue += ";" + ReadGetArgument(In.Arguments, 1, 18).ToString("D2") + "-" + (ReadGetArgument(In.Arguments, 1, 17) + 2000).ToString("D2");
						// Formatting uses the current culture; replacing ',' with '.' keeps
						// decimals like "12,345" from varying while ';' remains the field
						// separator.
						m_EvtArgs.sValue = m_EvtArgs.sValue.Replace (',', '.');
						Console.WriteLine(m_EvtArgs.sValue);
						break;

					default:
						Console.WriteLine("Code: {0}", In.Code);
						break;
					}
					break;

			case ReplyType.REPLY_EVENT:
				switch(In.Code)
				{
					case (int) BDivEvents.EVT_DEVICE_BUSY:
						m_EvtArgs.EventType = BDivCallback.CB_DeviceBusy;
						break;
		
					case (int) BDivEvents.EVT_MENU_CHANGED:
						m_EvtArgs.EventType = BDivCallback.CB_MenuChanged;
						// Byte 0 is the menu ID and bytes 1-2 the new value.
						m_EvtArgs.MenuId = (ushort) ReadGetArgument(In.Arguments, 1, 0);
						m_EvtArgs.iValue = (ushort) ReadGetArgument(In.Arguments, 2, 1);
						Console.WriteLine("MenuChanged: ID = {0:X2}; Wert = {1}", m_EvtArgs.MenuId, m_EvtArgs.iValue);
						break;

					// Same layout and string format as the GET_DBL_CLICK reply.
					case (int) BDivEvents.EVT_ZERO_DBL_CLICK:
						m_EvtArgs.EventType = BDivCallback.CB_ZeroDblClick;
						m_EvtArgs.sValue = ReadStringArgument(In.Arguments, 9, 0);
						m_EvtArgs.sValue += ";" + Convert.ToString((byte) ReadGetArgument(In.Arguments, 1, 10));
						m_EvtArgs.dValue = ReadGetArgument(In.Arguments, 4, 11)/1000.0;
						m_EvtArgs.sValue += ";" + m_EvtArgs.dValue.ToString ("F3");
						m_EvtArgs.sValue += ";" + ((short) ReadGetArgument(In.Arguments, 2, 15)/1000.0).ToString("F3"); // accu
						if(ReadGetArgument(In.Arguments, 2, 17) == 0)
							m_EvtArgs.sValue += ";Off";
						else
							m_EvtArgs.sValue += ";" + ReadGetArgument(In.Arguments, 1, 18).ToString("D2") + "-" + (ReadGetArgument(In.Arguments, 1, 17) + 2000).ToString("D2");
						m_EvtArgs.sValue = m_EvtArgs.sValue.Replace (',', '.');
						Console.WriteLine(m_EvtArgs.sValue);
						break;

					// An unknown event code discards both buffers and leaves an error for
					// WaitReady.
					default:
						Console.WriteLine("Fehler: ungültiger Ereigniscode");
						ParserError(DeviceError.ERR_CODE);
						break;
				}
				break;
		}
	}

	/// <summary>
	/// Leaves m_Error at ERR_INT_RS232. The next WaitReady returns false once and then clears it.
	/// </summary>
	internal void ParserError(DeviceError e)
	{
		Console.WriteLine("Übertragungsfehler");
		// Busy is raised around the resets and ends false, so a caller spinning in WaitReady is
		// released to see the error.
		m_isBusy = true;
		ParserReset(DevIn);
		ParserReset(DevEvent);

		m_Error = (ushort) DeviceError.ERR_INT_RS232;
		m_isBusy = false;
	}

	/// <summary>
	/// Called by the port watchdog. It resets both parsers and leaves ERR_TIMEOUT for WaitReady to
	/// report.
	/// </summary>
	public override void Timeout()
	{
		Console.WriteLine("Timeout");
		m_isBusy = true;

		ParserReset(DevIn);
		ParserReset(DevEvent);
		m_Error = (ushort) DeviceError.ERR_TIMEOUT;
		m_isBusy = false;
	}

	/// <summary>
	/// Byte-level state machine. Outside a block, STX opens one and RDY, ACK and NAK are handled.
	/// Inside, digits build Code until '=', then characters fill Arguments until ETX. The byte
	/// after ETX is the block check.
	/// </summary>
	public void Parse1Byte(byte b)
	{
		// bedingungsloses Abbrechen des Parsens
		if(b == (byte) BrandPort.PtkByte.RST)
		{
			m_isBusy = true;
			ParserReset(DevIn);
			ParserReset(DevEvent);

			m_isBusy = false;
			return;
		}

		// Check Event eröffnet
		if(b == (byte) BrandPort.PtkByte.EVT)
		{
			// Busy is raised so WaitReady also waits for the event's RDY; m_CmdCode is cleared for
			// the event.
			fEVENT = true;
			ParserReset(DevEvent);    // Eventdaten werden komplett geparst
			m_isBusy = true;
			m_CmdCode = 0;
		}

		// wenn EVENT offen, Byte nach Event, sonst nach InStruct
		// schreiben
		GetCmd In;

		if(fEVENT) In = DevEvent; else In = DevIn;

		if(In.fSTX)
		{
			if(In.fETX)//'!BCC nach ETX
			{
				// Both flags are cleared before the check, so the next block starts clean whether
				// or not the check matches.
				In.fSTX = In.fETX = false;
				if(In.bBCC == b)
				{
					Console.WriteLine("bBCC angekommen");
					ParserReady(In);
				}
				else
					ParserError(DeviceError.ERR_BCC);
			}
			else //'!alle anderen Bytes zwischen STX und ETX
			{
				// ETX is not folded into the check, which matches how OutportSetCommand computes
				// its check byte.
				if(b == (byte) BrandPort.PtkByte.ETX)
				{
					In.fETX = true;
					return;
				}
				// Block in der Mitte, bzw. nach Kommando- die max Länge des Blocks darf nicht erreicht worden sein.
				if(In.Count == In.Arguments.Length)
				{
					ParserError(DeviceError.ERR_BUFLEN);  // Überlauf !
					return;
				}
				if(!In.fArgs) // noch standard Arguments was in code umgewandelt wird.
				{
					// 0x3d is '='. It switches to argument collection and is still XORed into bBCC
					// below, as the sender also includes it.
					if(b == 0x3d)
						In.fArgs = true;
					else
					{
						In.Code *= 10;
						In.Code += (short) (b - '0');
					}
				}
				else
					In.Arguments[In.Count++] = b;
				In.bBCC ^= b;
			}
		}
		else	// '! STX outside
		{
			if(b == (byte) BrandPort.PtkByte.STX)
			{
				In.fSTX = true;
				// A block after an ACK is the answer to our request; without an ACK it is an
				// unsolicited event.
				if(In.fACK) In.Reply = ReplyType.REPLY_GET; else In.Reply = ReplyType.REPLY_EVENT;
			}
			else
				if(b == (byte) BrandPort.PtkByte.RDY)
				{
					// RDY ends the transaction: it resets the active buffer, clears busy and
					// raises NewAction. Only replies to requests count down m_nRequests, and
					// EventType goes back to CB_NONE after the handlers run.
					Console.WriteLine(" RDY angekommen");
					ParserReset(In);
					m_isBusy = false;
					if(fEVENT)
					{
						fEVENT = false;
						OnNewAction(m_EvtArgs);
						Console.WriteLine("EVENT :-) {0}", m_EvtArgs.MenuId);
					}
					else
					{
						OnNewAction(m_EvtArgs);
						m_nRequests--;    // Anzahl der Requests herabzählen
					}
					In.Reply = ReplyType.REPLY_NONE;
					m_EvtArgs.EventType = BDivCallback.CB_NONE;
				}
				else
					switch(b)
					{
						//Antwort auf 2x ETX empfangen
						case (byte) BrandPort.PtkByte.ACK:
							// ACK means the command was taken. It arms the watchdog for RDY with
							// the per-command timeout and marks DevIn so a following block is read
							// as a GET reply.
							ParserReset(DevIn);
							Console.WriteLine(" ACK angekommen");
							IoPort.StartWatchdog (m_TimeOutRDY);
							m_isBusy = true;
							DevIn.fACK = true;
							DevIn.Reply = ReplyType.REPLY_SET;
							fEVENT = false;
							break;

						//Antwort nicht erkannt
						case (byte) BrandPort.PtkByte.NAK:
							// A NAK discards the reply state and leaves an error that the next
							// WaitReady returns as false.
							Console.WriteLine(" NAK angekommen");
							ParserReset(DevIn);
							ParserError(DeviceError.ERR_NAK);
							break;
					}
		}
	}

	/// <summary>
	/// Drains everything currently in the port FIFO. An exception on one byte becomes a parser
	/// error, and draining continues with the next byte.
	/// </summary>
	public override void ParseNewData()
	{
		while(IoPort.m_DevIn.FiFoCount > 0)
		{
			try
			{
				var b = IoPort.m_DevIn.FiFoRead();
				System.Console.Write("\r\n {0}",b);
				Parse1Byte(b);
			}
			catch
			{
				ParserError(DeviceError.ERR_UNKNOWN);
			}
		}
	}

	/// <summary>
	/// Uses a 400 ms RDY timeout.
	/// </summary>
	int OutportSetCommand(ushort  Code, string Args)
	{
		return OutportSetCommand(Code, 400, Args);
	}

	/// <summary>
	/// Waits for any running transaction first. Its result is ignored, so a pending error is
	/// cleared. Frame: RST, EOT, STX, three ASCII code digits, Args, ETX, check byte. For code 101
	/// with "=5", the check is 0x03^'1'^'0'^'1'^'='^'5' = 0x3B. Args characters are cast to single
	/// bytes.
	/// </summary>
	int OutportSetCommand(ushort  Code, uint toms, string Args)
	{
		WaitReady();
		m_nRequests++;
		m_isBusy = true;
		m_Error = 0;

		int i = 0;
		ushort c = Code;
		// Ten extra bytes cover the eight framing bytes: RST, EOT, STX, three digits, ETX and the
		// check.
		byte[] buffer = new byte[Args.Length + 10];
		m_TimeOutRDY = toms; //analog Timeout für RDY
		m_CmdCode = Code;
    
		buffer[i++] = (byte) BrandPort.PtkByte.RST;
		buffer[i++] = (byte) BrandPort.PtkByte.EOT;
		buffer[i++] = (byte) BrandPort.PtkByte.STX;
		buffer[i++] = (byte) (c / 100 + '0');
		c %= 100;
		buffer[i++] = (byte) (c / 10 + '0');
		c %= 10;
		buffer[i++] = (byte) (c + '0');
    
		// copy arguments
		for (int k = 0; k < Args.Length; k++)
		{
			buffer[i++] = (byte) Args[k];
		}

		// end of block
		byte cs = 0x03;
		// Starts after RST, EOT and STX with the same 0x03 seed the parser uses, so sent and
		// received blocks are checked alike.
		for(int k=3;k<i;k++)
		{
			cs = (byte) (cs ^ buffer[k]);
		}
		buffer[i++] = (byte) BrandPort.PtkByte.ETX;
		buffer[i++] = cs;

		IoPort.SendToDevice(buffer, i, toms);
		return 0;
	}

	/// <summary>
	/// Uses a 400 ms RDY timeout.
	/// </summary>
	int OutportGetCommand(ushort Code)
	{
		return OutportGetCommand(Code, 400);
	}

	/// <summary>
	/// Unlike the set path, it neither waits for a running transaction nor counts a request, so
	/// chained requests call WaitReady first, as GetMemory and Constants do. Frame: RST, EOT, three
	/// code digits, ENQ, with no check byte.
	/// </summary>
	int OutportGetCommand(ushort Code, uint toms)
	{
		m_isBusy = true;
		m_Error = 0;
		Console.WriteLine("OutportGetCommand - true!");
		int i = 0;
		ushort c = Code;
		byte[] buffer = new byte[20];
		m_TimeOutRDY = toms; //analog Timeout für RDY
		m_CmdCode = Code;

		buffer[i++] = (byte) BrandPort.PtkByte.RST;
		buffer[i++] = (byte) BrandPort.PtkByte.EOT;
		buffer[i++] = (byte) (c / 100 + '0');
		c %= 100;
		buffer[i++] = (byte) (c / 10 + '0');
		c %= 10;
		buffer[i++] = (byte) (c + '0');
		buffer[i++] = (byte) BrandPort.PtkByte.ENQ;

		IoPort.SendToDevice(buffer, i, toms);
		return 0;
	}

	//Warten auf Ende eines aktuellen Sendevorgangs
	public bool WaitReady()
	{
		while(m_isBusy) Thread.Sleep(10);
		// There is no upper bound on the wait: it returns only after RDY, an error reset or
		// Timeout clears busy. An error is reported once and then cleared, with the watchdog
		// stopped.
		if(m_Error == 0)
			return true;
		else
		{
			IoPort.StopWatchdog ();
			m_Error = 0;
			return false;
		}
	}

	public bool ClearBrandData()
	{
		if(! WaitReady())
		{
			return false;
		}
		// Flushes at address 0x8000 and then pauses a full second before returning.
		SetFlush(0x8000);
		Thread.Sleep(1000);
		return true;
	}

	public bool WriteBrandCAL(int BrandCAL)
	{
		if(! WaitReady())
		{
			return false;
		}
		// Stores the value low byte first: 300 becomes 0x2C, 0x01, written as two bytes to flash.
		m_Memory[0] = (byte)(BrandCAL&0xff);
		m_Memory[1] = (byte)((BrandCAL>>8)&0xff);
		SetFlash(0x8000,2);
		return true;
	}

	public bool WriteBrandGLPoff(int GLPoff)
	{
		if(! WaitReady())
		{
			return false;
		}
		m_Memory[0] = (byte)(GLPoff&0xff);
		m_Memory[1] = (byte)((GLPoff>>8)&0xff);
		SetFlash(0x8002, 2);
		return true;
	}

	public bool WriteBrandSerialNumber(string SerialNum)
	{
		if(! WaitReady())
		{
			return false;
		}
		// The appended NUL is counted, so "AB" writes 3 bytes.
		SerialNum += '\0';
		int count;
		ASCIIEncoding ascii = new ASCIIEncoding();
		count = ascii.GetByteCount(SerialNum);
		byte [] bytes = ascii.GetBytes(SerialNum);

		for(int i = 0; i < count; i++)
		{
			m_Memory[i] = bytes[i];
		}
		SetFlash(0x8004, (ushort) count);
		return true;
	}

	public bool WriteBrandPANumber(string PANum)
	{
		if(! WaitReady())
		{
			return false;
		}
		PANum += '\0';
		int count;
		ASCIIEncoding ascii = new ASCIIEncoding();
		count = ascii.GetByteCount(PANum);
		byte [] bytes = ascii.GetBytes(PANum);

		for(int i = 0; i < count; i++)
		{
			m_Memory[i] = bytes[i];
		}
		// Adds a second zero byte after the terminating NUL, so "AB" writes 4 bytes.
		m_Memory[count++] = 0;
		SetFlash(0x800E, (ushort) count);
		return true;
	}

	public bool WriteBrandCalDate(string Date)
	{
		if(! WaitReady())
		{
			return false;
		}
		Date += '\0';
		int count;
		ASCIIEncoding ascii = new ASCIIEncoding();
		count = ascii.GetByteCount(Date);
		byte [] bytes = ascii.GetBytes(Date);

		for(int i = 0; i < count; i++)
		{
			m_Memory[i] = bytes[i];
		}
		// Same layout as the PA number: text, NUL and an extra zero byte.
		m_Memory[count++] = 0;
		SetFlash(0x8018, (ushort) count);
		return true;
	}

	public bool SetKeyMask(BDivKeys Mask)
	{
		// Masks to the three key bits and sends the decimal value: KEY_TOP|KEY_LEFT gives "=24".
		m_EvtArgs.EventType = BDivCallback.CB_SettingDone;

		Mask &= BDivKeys.KEY_ALL;
		string toStr = "=" + ((int) Mask).ToString();
		OutportSetCommand((ushort) BDivCodes.SET_KEY_MASK, toStr);
		return true;
	}

	public bool SetFlush(int adr)
	{
		string toStr = "=" + adr.ToString();
		OutportSetCommand((ushort) BDivCodes.SET_FLUSH, 1000, toStr);
		return true;
	}

	public bool SetDblClick()
	{
		OutportSetCommand((ushort) BDivCodes.SET_DBL_CLICK, 3000, "");
		return true;
	}

	public bool SetKeys()
	{
		OutportSetCommand((ushort) BDivCodes.SET_KEYS, "");
		return true;
	}

	public bool SetPassThru()
	{
		OutportSetCommand((ushort) BDivCodes.SET_PASS_THRU, 200, "");
		return true;
	}

	public bool SetAdjustWAM()
	{
		OutportSetCommand((ushort) BDivCodes.SET_ADJUST_WAM, 60000, "");
		return true;
	}

	public bool SetDeviceType(string Type)
	{
		int i = 0;
		for(i = 0; i < NV_Types.Length; i++)
		{
			if(Type.Equals(NV_Types[i])) break;
		}

		// Sends the system word paired with the matched name, e.g. "NV50" sends the NV50 bit value
		// 2.
		string toStr = "=" + NV_wSYSTEM[i].ToString();
		OutportSetCommand((ushort) BDivCodes.SET_DEV_TYPE, 2000, toStr);
		return true;
	}

	public bool SetGLP(int glpdate)
	{
		// The device takes the interval minus one, so 12 is sent as "=11".
		glpdate--;
		string toStr = "=" + glpdate.ToString();
		OutportSetCommand((ushort) BDivCodes.SET_GLP, toStr);
		return true;
	}

	public bool SetUCAL(int ucal)
	{
		// Clamps to ±999, then offsets by 25000: -120 is sent as "=24880".
		if(ucal < -999)  ucal = -999;
		if(ucal > 999)   ucal = 999;
		ucal += 25000;
		string toStr = "=" + ucal.ToString();
		OutportSetCommand((ushort) BDivCodes.SET_UCAL, toStr);
		return true;
	}

	public bool SetFCAL(int fcal)
	{
		if(fcal < -999)  fcal = -999;
		if(fcal > 999)   fcal = 999;
		fcal += 25000;
		string toStr = "=" + fcal.ToString();
		OutportSetCommand((ushort) BDivCodes.SET_FCAL, 300, toStr);
		return true;
	}

	public bool SetDecimals(int decimals)
	{
		// Clamps to 2..3 and sends 0 or 1.
		if(decimals < 2) decimals = 2;
		if(decimals > 3) decimals = 3;
		decimals -= 2;
		string toStr = "=" + decimals.ToString();
		OutportSetCommand((ushort) BDivCodes.SET_DECIMALS, 300, toStr);
		return true;
	}

	public bool SetAPO(int minutes)
	{
		// Clamps to 0..30 minutes and sends quarter minutes: 10 is sent as "=40".
		if(minutes < 0 ) minutes = 0;
		if(minutes > 30) minutes = 30;
		minutes = minutes * 4; // (viertelminuten)
		string toStr = "=" + minutes.ToString();
		OutportSetCommand((ushort) BDivCodes.SET_APO_TIME, 300, toStr);
		return true;
	}

	public bool SetHysterese(ushort hyst)
	{
		string toStr = "=" + hyst.ToString();
		OutportSetCommand((ushort) BDivCodes.SET_HYSTERESE, 300, toStr);
		return true;
	}
	public bool SetHysterese(byte Up, byte Down, byte Rem, bool Auto)
	{
		return(SetHysterese(Hyst2Key(Up, Down, Rem, Auto)));
	}

	/// <summary>
	/// Sends the range in chunks of at most 8 bytes, each as a SET_TRANSFER with address and length
	/// followed by SET_MEMORY with two hex characters per byte. Address 256 with length 20 gives
	/// chunks of 8, 8 and 4 at 256, 264 and 272. It relies on OutportSetCommand waiting between
	/// commands.
	/// </summary>
	public bool SetMemory(ushort  Adr, ushort  Len)
	{
		string toStr;
		uint nAdr = Adr;
		uint nLen = 0;

		while(nAdr < (Adr + Len))
		{
			nLen = (uint)((Adr + Len) - nAdr);
			if(nLen > 8) nLen = 8;
			toStr = "=" + nAdr.ToString() + "," + nLen.ToString();
			OutportSetCommand((ushort) BDivCodes.SET_TRANSFER, toStr);

			toStr = "=";
			for(int i = 0; i < nLen; i++)
			{
				uint b = m_Memory[i + nAdr - Adr];
				toStr += "0123456789ABCDEF"[(int)((b >> 4) & 0xF)].ToString();
				toStr += "0123456789ABCDEF"[(int)(b & 0xF)].ToString();
			}
			OutportSetCommand((ushort) BDivCodes.SET_MEMORY, 200, toStr);
			nAdr += nLen;
		}
		return true;
	}

	/// <summary>
	/// Same chunking as SetMemory, but it writes with SET_FLASH and an 800 ms timeout, and it calls
	/// WaitReady explicitly before each command.
	/// </summary>
	public bool SetFlash(ushort Adr, ushort Len)
	{
		string toStr;
		uint nAdr = Adr;
		uint nLen = 0;

		while(nAdr < (Adr + Len))
		{
			nLen = (uint)((Adr + Len) - nAdr);
			if(nLen > 8) nLen = 8;
			toStr = "=" + nAdr.ToString() + "," + nLen.ToString();
			WaitReady();
			OutportSetCommand((ushort) BDivCodes.SET_TRANSFER, toStr);

			toStr = "=";
			for(int i = 0; i < nLen; i++)
			{
				uint b = m_Memory[i + nAdr - Adr];
				toStr += "0123456789ABCDEF"[(int)((b >> 4) & 0xF)].ToString();
				toStr += "0123456789ABCDEF"[(int)(b & 0xF)].ToString();
			}
			WaitReady();
			OutportSetCommand((ushort) BDivCodes.SET_FLASH, 800, toStr);
			nAdr += nLen;
		}
		return true;
	}

	public bool SetClearAcknowledge()
	{
		OutportSetCommand((ushort) BDivCodes.SET_RS232_RESET, "");
		return true;
	}

	public bool PressZeroKey()
	{
		OutportSetCommand((ushort) BDivCodes.SET_PRESS_ZERO, "");
		return true;
	}

	public bool GetVolumeAndPressZeroKey()
	{
		OutportGetCommand((ushort) BDivCodes.GET_AND_ZERO);
		return true;
	}

	/// <summary>
	/// The order matters: set the transfer window, read it back so m_TransferLen is cached, then
	/// request the data with a timeout of Len*3 + 200 ms (Len 100 gives 500 ms). It returns before
	/// the data arrives; m_Memory fills when the reply is parsed.
	/// </summary>
	public void GetMemory(ushort Adr, ushort Len)
	{
		string toStr;

		toStr = "=" + Adr.ToString() + "," + Len.ToString();
		WaitReady();
		OutportSetCommand((ushort) BDivCodes.SET_TRANSFER, toStr);
		WaitReady();
		OutportGetCommand((ushort) BDivCodes.GET_TRANSFER);
		WaitReady();
		DevIn.Clear();                          // Clear only Answer
		OutportGetCommand((ushort) BDivCodes.GET_MEMORY, (uint) (Len * 3 + 200));
	}

	public void GetFirmware()
	{
		OutportGetCommand((ushort) BDivCodes.GET_FIRMWARE);
	}

	/// <summary>
	/// Sub parts are hundredths: main 2 and sub 5 give 2.05.
	/// </summary>
	public void GetFirmware(out double FwAAE, out double FwWAM)
	{
		GetFirmware();
		WaitReady();
		FwAAE = m_FwAAE_main + (double) m_FwAAE_sub / 100;
		FwWAM = m_FwWAM_main + (double) m_FwWAM_sub / 100;
	}

	public void GetDblClick()
	{
		OutportGetCommand((ushort) BDivCodes.GET_DBL_CLICK);
	}

	public void GetUndoVolume()
	{
		m_EvtArgs.EventType = BDivCallback.CB_UndoVolume;
		OutportGetCommand((ushort) BDivCodes.GET_UNDO_VOLUME);
	}

	public void GetUndoVolume(out double Volume)
	{
		GetUndoVolume();
		WaitReady();
		Volume = m_UndoVolume/1000.0;
	}

	public void GetTitrationVolume()
	{
		m_EvtArgs.EventType = BDivCallback.CB_TitrationVolume;
		OutportGetCommand((ushort) BDivCodes.GET_TIT_VOLUME);
	}

	public void GetTitrationVolume(out double Volume)
	{
		GetTitrationVolume();
		WaitReady();
		Volume = m_ActualVolume/1000.0;
	}

	public  void GetSerialNumber()
	{
		m_BDivCallback = BDivCallback.CB_SerialNumber;
		// Uses a 10 s RDY timeout; the blocking overload returns "" when WaitReady reports an
		// error.
		OutportGetCommand((ushort) BDivCodes.GET_ROM_DATA, 10000);
	}

	public void GetSerialNumber(out string SerNum)
	{
		GetSerialNumber();
		if(WaitReady())
			SerNum = m_SerialNumber.TrimEnd('\0', 'ÿ');
		else
			SerNum = "";
	}

	public void GetSensorPiston()
	{
		m_BDivCallback = BDivCallback.CB_GetSensorAndPiston;
		OutportGetCommand((ushort) BDivCodes.GET_PISTON, 1000);
	}

	public void GetSensorPiston(out string SensorPiston)
	{
		GetSensorPiston();
		if(WaitReady())
			SensorPiston = m_EvtArgs.sValue;
		else
			SensorPiston = "";
	}

	public void GetUCAL()
	{
		m_BDivCallback = BDivCallback.CB_UserCAL;
		OutportGetCommand((ushort) BDivCodes.GET_KEYS);
	}

	public void GetUCAL(out double UserCAL)
	{
		GetUCAL();
		if(WaitReady())
			UserCAL = m_EvtArgs.dValue;
		else
			UserCAL = 0;
	}

	public void GetTypeAndDP()
	{
		m_BDivCallback = BDivCallback.CB_DeviceType;
		OutportGetCommand((ushort) BDivCodes.GET_KEYS);
	}

	/// <summary>
	/// With CB_DeviceType selected, dValue holds the nominal volume, e.g. 25.
	/// </summary>
	public void GetTypeAndDP(out uint TypeAndDP)
	{
		GetTypeAndDP();
		if(WaitReady())
			TypeAndDP = Convert.ToUInt32(m_EvtArgs.dValue);
		else
			TypeAndDP = 0;
	}

	/// <summary>
	/// Leaves m_BDivCallback as it was, so the reply reuses the last selection.
	/// </summary>
	public void GetLongTermValues()
	{
		OutportGetCommand((ushort) BDivCodes.GET_KEYS);
	}

	public void GetFlashConstants()
	{
		m_BDivCallback = BDivCallback.CB_FlashConstants;
		OutportGetCommand((ushort) BDivCodes.GET_ROM_DATA);
	}

	public void GetDeviceConstants(out BDivConstants c)
	{
		c = Constants;
	}

	// gespeicherte variablen
	short			m_HystUp;
	short			m_HystDown;
	short			m_HystRem;
	bool			m_AutoHyst;

	/// <summary>
	/// Bit values tested against the system word by TypBezeichner and Nennvolumen.
	/// </summary>
	public enum BDivTypes : int
	{
		NV10  = 0x0040,
		NV25  = 0x0001,
		NV50  = 0x0002,
		NV100 = 0x0004,
	}

	public enum ReplyType : uint
	{
		REPLY_NONE = 0,
		REPLY_EVENT = 1,
		REPLY_GET = 2,
		REPLY_SET = 3,
	}

	/// <summary>
	/// Values are sent as three decimal digits and compared with parsed reply codes. Implicit
	/// members are numbered in order, e.g. GET_KEYS = 13 and SET_TRANSFER = 119, so inserting a
	/// member shifts every later code.
	/// </summary>
	protected enum BDivCodes
	{
		GET_FIRMWARE = 1,	// 2, 1, main, sub, wam, wam sub -- or crosscheck ?
		GET_ERR_NUM,	    // 2, 1, fehlercode, 1, fehlerstelle
		GET_RSERROR,	    // 2, 1, 
		GET_BUSY,	        // 2, 1, 
		GET_STATE,
		GET_SYSTEM,	        // 2, 10, keyong, applsm, startsm, accura, zero, special, applic, bprio, apro, textpos, set1, set2, set3, skip, linearizer status(0 : activ linearisiert, 1 : mittlere Steigung, 2 : default Linearisierung), Accutracker status(0 : auto, 1 : backup, 2 : f), 
		GET_AND_ZERO,	    // 2, 1, scale and press zero
		GET_TIT_VOLUME,	    // get title volume 0..999, Titration volume is avaible by short queries only
		GET_UNDO_VOLUME,    // 2, 2, ZL_UNDO_COUNT	actual volume (undo value) in b.5 = id, b.4 = decimals
		GET_PISTON,	        // 2, 2, get piston and sensor values
		GET_MEMORY,	        // 2, b1, get memory content b1...b1+n from actual address
		GET_ROM_DATA,	    // 2, 34, reads serial number and other rom data
		GET_KEYS,
		GET_KEY_MASK,	    // 2, 1, receives a "received keys" event e.q. if a second key pressed
		GET_TRANSFER,	    // 4, 1, sets the transfer address and length for download data or uploads
		GET_SERIALNUM,
		GET_DBL_CLICK,

		EVT_DEVICE_BUSY = 50,	// 2, 1, during a volume change
		EVT_ZERO_DBL_CLICK = 51,	// 2, 1, pressed zero key
		EVT_MENU_SETTING = 52,	// 2, 3(1 ID + 2 Values), data from menu key pressed or released

		SET_KEY_MASK = 101,	    // 0=inactive, 28 = all keys active
		SET_BUSY,
		SET_DBL_CLICK,
		SET_PRESS_ZERO,
		SET_FLASH,
		SET_MEMORY,
		SET_APO_TIME,	        // apotime * 15min, maximal 7,5h
		SET_PASS_THRU,
		SET_DEV_TYPE,
		SET_RS232_RESET,
		SET_DEV_RESET,
		SET_KEYS,
		SET_FLUSH,
		SET_FCAL,	            // FCAL 10=0.25
		SET_UCAL,	            // UCAL 10
		SET_GLP,	            // GLP x-1
		SET_DECIMALS,
		SET_LIFESPAN,
		SET_TRANSFER,
		SET_ADJUST_WAM,
		SET_HYSTERESE,
	};

	/// <summary>
	/// Callback IDs carried in BDivEventArgs.EventType; after CB_NONE, numbering starts at 500.
	/// </summary>
	public enum BDivCallback
	{
		CB_NONE,
		// callbacks from events
		CB_DeviceBusy = 500,
		CB_MenuChanged,
		CB_ZeroDblClick,
		// callbacks from LTP
		CB_TitrationVolume,
		CB_UndoVolume,
		// callbacks from flash constants
		CB_Firmware,
		CB_SerialNumber,
		CB_UserCAL,
		CB_ServiceCAL,
		CB_FactoryCAL,
		CB_DecimalPoints,
		CB_DeviceType,
		CB_AutoPowerOffTime,
		CB_GoodLaboratoryPraxis,
		CB_Lifespan,
		// callbacks setting confirmed
		CB_SettingDone,
		// FlashConstants
		CB_FlashConstants,
		// GetDblClick
		CB_GetDblClick,
		// GetSensorAndPiston
		CB_GetSensorAndPiston
	}

	/// <summary>
	/// Must match the event codes in parsed event blocks; any other code is treated as an error.
	/// </summary>
	public enum BDivEvents
	{
		EVT_DEVICE_BUSY = 50,	//' 2, 1, during a value change
		EVT_ZERO_DBL_CLICK = 51,	//' 2, 1, dispenser pressed zero
		EVT_MENU_CHANGED = 52	//' 2, 3(1 ID + 2 Values), settings from menu key pressed or released
	}

	public enum BDivMenu
	{
		UserCAL		    = 0xBF,
		ServiceCAL	    = 0xDF,
		TypeAndDp	    = 0xEF,
		AutoPowerOff	= 0xFE,
		GoodLaboratoryPraxis = 0xFD,
		Lifetime	    = 0xF7
	}


	/// <summary>
	/// Key bits 2 to 4; KEY_ALL is 28.
	/// </summary>
	public enum BDivKeys
	{
		KEY_TOP = 1 << 4,
		KEY_LEFT = 1 << 3,
		KEY_RIGHT = 1 << 2,
		KEY_ALL = KEY_TOP | KEY_LEFT | KEY_RIGHT
	}

#region Get-Funktionen

public BDivConstants Constants
	{
		get
		{
			// Die Lese-Funktione erzwingen.
			WaitReady();
			// Each request waits for the previous one, because get commands do not wait on their
			// own. The fields are then read from what the replies stored.
			GetFirmware();
			WaitReady();
			GetSerialNumber();
			WaitReady();
			GetLongTermValues();
			WaitReady();
			GetFlashConstants();			
			WaitReady();
			m_Constants.AutoHyst	= m_AutoHyst;
			m_Constants.HystDown	= m_HystDown;
			m_Constants.HystUp      = m_HystUp;
			m_Constants.HystRem		= m_HystRem;
			m_Constants.FwAAE		= "V" + m_FwAAE_main.ToString() + "." + m_FwAAE_sub.ToString("D2");
			m_Constants.FwWAM		= "V" + m_FwWAM_main.ToString() + "." + m_FwWAM_sub.ToString("D2");
			m_Constants.NVml		= "NV" + m_Nennvolumen.ToString();
			m_Constants.APOmin		= m_APO;
			// Nominal volume divided by 25 gives 0, 1, 2 or 4; 100 is mapped to 3 so the index
			// matches NV_Types.
			m_Constants.NVindex	    = (short) (m_Nennvolumen/25);
			if (m_Constants.NVindex == 4) m_Constants.NVindex = 3; // Sonderfall NV100 -> Index 3
			m_Constants.GLPm		= m_GLPm;
			m_Constants.GLPy		= m_GLPy;
			m_Constants.BCalDate	= m_BCalDate;
			m_Constants.GLPm0		= m_GLPm0;
			m_Constants.GLPy0		= (short) (m_GLPy0 + 2000);
			m_Constants.SerialNumber= m_SerialNumber;
			m_Constants.PANumber	= m_PANumber;
			m_Constants.Lifespan	= m_Lifespan;
			// BCAL is built from the factory offset and FCAL from the service offset, each as
			// offset/1000 + nominal volume.
			m_Constants.BCAL		= m_FactoryCAL/1000.0 + m_Nennvolumen;
			m_Constants.UCAL		= m_UserCAL/1000.0 + m_Nennvolumen;
			m_Constants.FCAL		= m_ServiceCAL/1000.0 + m_Nennvolumen;
			return(m_Constants);
		}
	}

#endregion // Get-Funktionen

#region Hysterese-Funktionen

	/// <summary>
	/// Packs the stored fields: Up in bits 10-14, Down in bits 5-9, Rem in bits 0-4, and Auto in
	/// bit 15.
	/// </summary>
	private ushort Hyst2Key()
	{
		ushort Key = (ushort) ((m_HystUp & 0x1F) << 10);
		Key += (ushort) ((m_HystDown & 0x1F) << 5);
		Key +=	(ushort) (m_HystRem & 0x1F);
		if(m_AutoHyst)
			Key += 0x8000;
		return(Key);
	}

	/// <summary>
	/// Values are not masked, so each has to be below 32 to stay in its field. Up 3, Down 2, Rem 1
	/// with Auto gives 3072 + 64 + 1 + 32768 = 0x8C41.
	/// </summary>
	private ushort Hyst2Key(ushort Up, ushort Down, ushort Rem, bool Auto)
	{
		ushort Key = (ushort) (Up << 10);
		Key += (ushort) (Down << 5);
		Key +=	Rem;
		if(Auto)
			Key += 0x8000;
		return(Key);
	}

	/// <summary>
	/// Inverse of Hyst2Key: 0x8C41 gives Up 3, Down 2, Rem 1 and Auto true.
	/// </summary>
	private void Key2Hyst(ushort Key)
	{
		// die einzelnen Bitwerte als 5-Bit-Wert abspeichern
		m_HystUp = (short) ((Key & 0x7C00) >> 10);
		m_HystDown = (short) ((Key & 0x03E0) >> 5);
		m_HystRem = (short) (Key & 0x001F);
		m_AutoHyst = ((Key & 0x8000) != 0);
	}

#endregion // Hysterese-Funktionen

#region Private Structures

	/// <summary>
	/// A value copy filled by the Constants getter; later changes to the device fields do not
	/// affect a copy already returned.
	/// </summary>
	public struct BDivConstants
	{
		public string	FwAAE;
		public string	FwWAM;
		public string	NVml;
		public string	SerialNumber;
		public string	PANumber;
		public string	BCalDate;
		public double	BCAL, FCAL, UCAL;
		public short	NVindex;
		public int	    APOmin;
		public short	GLPm, GLPy, GLPm0, GLPy0;
		public int	    Lifespan;
		public short	HystUp;
		public short	HystDown;
		public short	HystRem;
		public bool	    AutoHyst;
	}

	/// <summary>
	/// One instance, m_EvtArgs, is reused for every notification, so handlers that keep its values
	/// have to copy them.
	/// </summary>
	public class BDivEventArgs : EventArgs
	{
		public BDivCallback	    EventType;
		public int			    EventTime;
		public int	            MenuId;
		public int              iValue;
		public double			dValue;
		public string           sValue;
	}

#endregion // Private Structures

}
}
