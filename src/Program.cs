/*
 * Starts the BMS monitor by loading settings and opening one serial Modbus link, then runs a
 * background loop that keeps refreshing ten shared tables from the device while the update form
 * runs on the UI thread. Start must finish before polling begins, because the loop reads through
 * the already opened link.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace WindowsFormsApp1
{
    static class Program
    {
        /// <summary>
        /// Arguments: port name, then optionally the baud rate.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            GlobalVarAndFunc global = Start(args);
            // Position i in this array is passed as the group index, so table i is filled from the
            // i-th ModbusGroup row; reordering this array sends data into the wrong table.
            DataTable[] tables = { GlobalVarAndFunc.dt_Version, GlobalVarAndFunc.dt_Config_para, GlobalVarAndFunc.dt_Protect_Para, GlobalVarAndFunc.dt_Calibration_Para,
                                   GlobalVarAndFunc.dt_PackInfo, GlobalVarAndFunc.dt_Vcell, GlobalVarAndFunc.dt_Temp, GlobalVarAndFunc.dt_PowerDown,
                                   GlobalVarAndFunc.dt_AlarmPara, GlobalVarAndFunc.dt_AlarmInfo };
            // 轮询BMS：每轮按settings.xml中的顺序读取所有modbus组
            Thread poll = new Thread(() =>
            {
                while (true)
                {
                    for (int i = 0; i < tables.Length; i++)
                    {
                        global.read_modbusgroup_from_bms(i, tables[i]);
                    }
                    // After all ten groups are read, the loop pauses 200 ms before the next round,
                    // so the link is never idle for longer than that between rounds.
                    Thread.Sleep(200);
                }
            });
            // As a background thread, the endless loop does not keep the process alive once
            // Application.Run returns after the form closes.
            poll.IsBackground = true;
            poll.Start();
            Application.Run(new UpdateForm());
        }

        /// <summary>
        /// Loads settings.xml into the tables and opens the shared Modbus link.
        /// </summary>
        internal static GlobalVarAndFunc Start(string[] args)
        {
            if (args.Length > 0)
            {
                GlobalVarAndFunc.portname = args[0];
            }
            if (args.Length > 1)
            {
                // Convert.ToInt32 throws on a non-numeric second argument, so a bad baud rate
                // stops startup before the port is opened.
                GlobalVarAndFunc.baudrate = Convert.ToInt32(args[1]);
            }
            GlobalVarAndFunc global = new GlobalVarAndFunc();
            // Columns are set up before the XML read, which fills the same static tables.
            global.dt_Columns_Init();
            global.read_para_from_xml();
            // The port is configured for 8 data bits, one stop bit, no parity and RTS off, using
            // the port name and baud rate set above.
            GlobalVarAndFunc.modbus.SerialPortInni(delegate (SerialPort sp)
            {
                sp.PortName = GlobalVarAndFunc.portname;
                sp.BaudRate = GlobalVarAndFunc.baudrate;
                sp.DataBits = 8;
                sp.StopBits = StopBits.One;
                sp.Parity = Parity.None;
                sp.RtsEnable = false;
            });
            // Opening happens only after configuration, and every later read_modbusgroup_from_bms
            // call uses this same shared link.
            GlobalVarAndFunc.modbus.Open();
            return global;
        }
    }
}
