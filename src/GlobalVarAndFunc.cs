/*
 * Holds the shared state for talking to a battery management device over Modbus RTU, along with
 * the helpers that fill it. dt_Columns_Init first shapes the static DataTables. read_para_from_xml
 * then loads settings.xml into them, gives each variable a register address from its group's
 * start, and writes the renumbered file back. read_modbusgroup_from_bms reads one group's
 * registers through the shared modbus client into one of those tables and derives a scaled display
 * value, unless a write or firmware-update flag is set. DataTableToExcel and ExcelToDataSet move
 * DataSets to and from Excel workbooks through NPOI.
 */
using System;
using System.Data;
using System.Xml;
using System.IO;
using System.Threading;
using NPOI;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using System.Windows.Forms;
using HslCommunication;
using HslCommunication.ModBus;
using HslCommunication.Core;

namespace WindowsFormsApp1
{
    /// <summary>
    /// All state is static, but the loader and reader are instance methods, so callers need an
    /// instance even though every instance works on the same tables and client.
    /// </summary>
    class GlobalVarAndFunc
    {
        /// <summary>
        /// Counts failed chunk reads in read_modbusgroup_from_bms. A chunk is up to 100 registers,
        /// so one group read can add more than one.
        /// </summary>
        public static int test_error = 0;
        /// <summary>
        /// Counts successful chunk reads the same way, so one 250-register group read that fully
        /// succeeds adds 3 here.
        /// </summary>
        public static int test_ok = 0;
        /// <summary>
        /// A single client instance shared by every read in this class; nothing in this class opens
        /// it or applies portname and baudrate to it.
        /// </summary>
        public static ModbusRtu modbus = new ModbusRtu();
        //modbus数据表
        public static DataTable dt_Lang = new DataTable();     //语言
        public static DataTable dt_Admin = new DataTable();    //管理员
        /// <summary>
        /// One row per ModbusGroup in file order. read_modbusgroup_from_bms picks a row by
        /// position, so that position must match the reg_num index and the table filled from the
        /// same group.
        /// </summary>
        public static DataTable dt_modbusgroup = new DataTable();    //modbus变量
        public static DataTable dt_Version = new DataTable();  //版本信息

        public static DataTable dt_Config_para = new DataTable();  //参数设置
        public static DataTable dt_Protect_Para = new DataTable();  //保护参数
        public static DataTable dt_Calibration_Para = new DataTable();  //校准参数

        /// <summary>
        /// Besides its own rows, this group's variables are the only source of dt_Protectbit and
        /// dt_Status rows, taken from their Flag children.
        /// </summary>
        public static DataTable dt_PackInfo = new DataTable();     //电池包信息
        public static DataTable dt_Vcell = new DataTable();     //单体电压信息
        public static DataTable dt_Temp = new DataTable();      //单体温度信息
        public static DataTable dt_PowerDown = new DataTable();      //掉电检测

        public static DataTable dt_AlarmPara = new DataTable();      //报警参数
        public static DataTable dt_AlarmInfo = new DataTable();      //报警信息


        /// <summary>
        /// Only five columns and no address; each row's Value starts as the text "0".
        /// </summary>
        public static DataTable dt_Protectbit = new DataTable();    //保护位
        public static DataTable dt_Status = new DataTable();    //状态位
        /// <summary>
        /// Checked once when read_modbusgroup_from_bms starts. While it is true, a new read touches
        /// neither the bus nor any table, but a read already under way runs to its end.
        /// </summary>
        public static bool write_modbus = false;           //写mobus标志--关闭所有操作
        /// <summary>
        /// Gates reads exactly like write_modbus; either flag alone is enough to skip a read.
        /// </summary>
        public static bool update_firmware = false;           //更新固件标志--关闭所有操作

        /// <summary>
        /// Only a default value; nothing in this class reads it.
        /// </summary>
        public static String portname = "COM10";           //串口名字
        public static int baudrate = 9600;                 //波特率
        /// <summary>
        /// Start address of each ModbusGroup, in the order the groups appear in settings.xml. Index
        /// 0 is the version group, 1 the parameters, and so on up to 8 for the alarm parameters and
        /// 9 for the alarm information. The
        /// settings file may hold at most 20 groups, or the fill loop in read_para_from_xml runs
        /// past the array.
        /// </summary>
        public static int[] reg_num = new int[20];             //寄存器起始地址

        /// <summary>
        /// Null until read_para_from_xml runs, then set from the lang node's Type attribute.
        /// </summary>
        public static String str_language;         //当前显示的语言

        /// <summary>
        /// Must run exactly once and before read_para_from_xml, which adds rows by position and so
        /// depends on this column order. A second call throws DuplicateNameException because the
        /// columns already exist. Every variable table gets the same eleven columns, ending with
        /// Value and Value_View, while the two bit tables get five.
        /// </summary>
        public void dt_Columns_Init() //DataTable 初始化
        {
            //语言
            dt_Lang.Columns.Add("Sort", typeof(String));
            dt_Lang.Columns.Add("EN", typeof(String));
            dt_Lang.Columns.Add("ZH", typeof(String));

            //管理员
            dt_Admin.Columns.Add("Sort", typeof(String));
            dt_Admin.Columns.Add("Enable", typeof(String));
            dt_Admin.Columns.Add("ReadOnly", typeof(String));

            //modbusgroup
            dt_modbusgroup.Columns.Add("Sort", typeof(String));
            dt_modbusgroup.Columns.Add("Enable", typeof(String));
            dt_modbusgroup.Columns.Add("Name", typeof(String));
            dt_modbusgroup.Columns.Add("Description", typeof(String));
            dt_modbusgroup.Columns.Add("Type", typeof(String));
            dt_modbusgroup.Columns.Add("Start", typeof(String));
            dt_modbusgroup.Columns.Add("Length", typeof(String));

            //版本信息
            dt_Version.Columns.Add("Sort", typeof(String));
            dt_Version.Columns.Add("Enable", typeof(String));
            dt_Version.Columns.Add("Name", typeof(String));
            dt_Version.Columns.Add("Description", typeof(String));
            dt_Version.Columns.Add("Type", typeof(String));
            dt_Version.Columns.Add("VarAddress", typeof(String));
            dt_Version.Columns.Add("VarType", typeof(String));
            dt_Version.Columns.Add("Gain", typeof(String));
            dt_Version.Columns.Add("Offset", typeof(String));
            dt_Version.Columns.Add("Value", typeof(String));
            dt_Version.Columns.Add("Value_View", typeof(String));

            //参数设置
            dt_Config_para.Columns.Add("Sort", typeof(String));
            dt_Config_para.Columns.Add("Enable", typeof(String));
            dt_Config_para.Columns.Add("Name", typeof(String));
            dt_Config_para.Columns.Add("Description", typeof(String));
            dt_Config_para.Columns.Add("Type", typeof(String));
            dt_Config_para.Columns.Add("VarAddress", typeof(String));
            dt_Config_para.Columns.Add("VarType", typeof(String));
            dt_Config_para.Columns.Add("Gain", typeof(String));
            dt_Config_para.Columns.Add("Offset", typeof(String));
            dt_Config_para.Columns.Add("Value", typeof(String));
            dt_Config_para.Columns.Add("Value_View", typeof(String));

            //保护参数
            dt_Protect_Para.Columns.Add("Sort", typeof(String));
            dt_Protect_Para.Columns.Add("Enable", typeof(String));
            dt_Protect_Para.Columns.Add("Name", typeof(String));
            dt_Protect_Para.Columns.Add("Description", typeof(String));
            dt_Protect_Para.Columns.Add("Type", typeof(String));
            dt_Protect_Para.Columns.Add("VarAddress", typeof(String));
            dt_Protect_Para.Columns.Add("VarType", typeof(String));
            dt_Protect_Para.Columns.Add("Gain", typeof(String));
            dt_Protect_Para.Columns.Add("Offset", typeof(String));
            dt_Protect_Para.Columns.Add("Value", typeof(String));
            dt_Protect_Para.Columns.Add("Value_View", typeof(String));

            //校准参数
            dt_Calibration_Para.Columns.Add("Sort", typeof(String));
            dt_Calibration_Para.Columns.Add("Enable", typeof(String));
            dt_Calibration_Para.Columns.Add("Name", typeof(String));
            dt_Calibration_Para.Columns.Add("Description", typeof(String));
            dt_Calibration_Para.Columns.Add("Type", typeof(String));
            dt_Calibration_Para.Columns.Add("VarAddress", typeof(String));
            dt_Calibration_Para.Columns.Add("VarType", typeof(String));
            dt_Calibration_Para.Columns.Add("Gain", typeof(String));
            dt_Calibration_Para.Columns.Add("Offset", typeof(String));
            dt_Calibration_Para.Columns.Add("Value", typeof(String));
            dt_Calibration_Para.Columns.Add("Value_View", typeof(String));

            //电池包信息
            dt_PackInfo.Columns.Add("Sort", typeof(String));
            dt_PackInfo.Columns.Add("Enable", typeof(String));
            dt_PackInfo.Columns.Add("Name", typeof(String));
            dt_PackInfo.Columns.Add("Description", typeof(String));
            dt_PackInfo.Columns.Add("Type", typeof(String));
            dt_PackInfo.Columns.Add("VarAddress", typeof(String));
            dt_PackInfo.Columns.Add("VarType", typeof(String));
            dt_PackInfo.Columns.Add("Gain", typeof(String));
            dt_PackInfo.Columns.Add("Offset", typeof(String));
            dt_PackInfo.Columns.Add("Value", typeof(String));
            dt_PackInfo.Columns.Add("Value_View", typeof(String));


            //单体电压信息
            dt_Vcell.Columns.Add("Sort", typeof(String));
            dt_Vcell.Columns.Add("Enable", typeof(String));
            dt_Vcell.Columns.Add("Name", typeof(String));
            dt_Vcell.Columns.Add("Description", typeof(String));
            dt_Vcell.Columns.Add("Type", typeof(String));
            dt_Vcell.Columns.Add("VarAddress", typeof(String));
            dt_Vcell.Columns.Add("VarType", typeof(String));
            dt_Vcell.Columns.Add("Gain", typeof(String));
            dt_Vcell.Columns.Add("Offset", typeof(String));
            dt_Vcell.Columns.Add("Value", typeof(String));
            dt_Vcell.Columns.Add("Value_View", typeof(String));

            //单体温度信息
            dt_Temp.Columns.Add("Sort", typeof(String));
            dt_Temp.Columns.Add("Enable", typeof(String));
            dt_Temp.Columns.Add("Name", typeof(String));
            dt_Temp.Columns.Add("Description", typeof(String));
            dt_Temp.Columns.Add("Type", typeof(String));
            dt_Temp.Columns.Add("VarAddress", typeof(String));
            dt_Temp.Columns.Add("VarType", typeof(String));
            dt_Temp.Columns.Add("Gain", typeof(String));
            dt_Temp.Columns.Add("Offset", typeof(String));
            dt_Temp.Columns.Add("Value", typeof(String));
            dt_Temp.Columns.Add("Value_View", typeof(String));

            //掉电检测
            dt_PowerDown.Columns.Add("Sort", typeof(String));
            dt_PowerDown.Columns.Add("Enable", typeof(String));
            dt_PowerDown.Columns.Add("Name", typeof(String));
            dt_PowerDown.Columns.Add("Description", typeof(String));
            dt_PowerDown.Columns.Add("Type", typeof(String));
            dt_PowerDown.Columns.Add("VarAddress", typeof(String));
            dt_PowerDown.Columns.Add("VarType", typeof(String));
            dt_PowerDown.Columns.Add("Gain", typeof(String));
            dt_PowerDown.Columns.Add("Offset", typeof(String));
            dt_PowerDown.Columns.Add("Value", typeof(String));
            dt_PowerDown.Columns.Add("Value_View", typeof(String));

            //报警参数
            dt_AlarmPara.Columns.Add("Sort", typeof(String));
            dt_AlarmPara.Columns.Add("Enable", typeof(String));
            dt_AlarmPara.Columns.Add("Name", typeof(String));
            dt_AlarmPara.Columns.Add("Description", typeof(String));
            dt_AlarmPara.Columns.Add("Type", typeof(String));
            dt_AlarmPara.Columns.Add("VarAddress", typeof(String));
            dt_AlarmPara.Columns.Add("VarType", typeof(String));
            dt_AlarmPara.Columns.Add("Gain", typeof(String));
            dt_AlarmPara.Columns.Add("Offset", typeof(String));
            dt_AlarmPara.Columns.Add("Value", typeof(String));
            dt_AlarmPara.Columns.Add("Value_View", typeof(String));



            //报警信息
            dt_AlarmInfo.Columns.Add("Sort", typeof(String));
            dt_AlarmInfo.Columns.Add("Enable", typeof(String));
            dt_AlarmInfo.Columns.Add("Name", typeof(String));
            dt_AlarmInfo.Columns.Add("Description", typeof(String));
            dt_AlarmInfo.Columns.Add("Type", typeof(String));
            dt_AlarmInfo.Columns.Add("VarAddress", typeof(String));
            dt_AlarmInfo.Columns.Add("VarType", typeof(String));
            dt_AlarmInfo.Columns.Add("Gain", typeof(String));
            dt_AlarmInfo.Columns.Add("Offset", typeof(String));
            dt_AlarmInfo.Columns.Add("Value", typeof(String));
            dt_AlarmInfo.Columns.Add("Value_View", typeof(String));

            //保护位
            dt_Protectbit.Columns.Add("Sort", typeof(String));
            dt_Protectbit.Columns.Add("Enable", typeof(String));
            dt_Protectbit.Columns.Add("Name", typeof(String));
            dt_Protectbit.Columns.Add("Description", typeof(String));
            dt_Protectbit.Columns.Add("Value", typeof(String));

            //保护状态
            dt_Status.Columns.Add("Sort", typeof(String));
            dt_Status.Columns.Add("Enable", typeof(String));
            dt_Status.Columns.Add("Name", typeof(String));
            dt_Status.Columns.Add("Description", typeof(String));
            dt_Status.Columns.Add("Value", typeof(String));

        }

        /// <summary>
        /// Appends rows rather than replacing them, so a second call duplicates every entry and
        /// overwrites reg_num. A missing node or attribute throws NullReferenceException at its
        /// first access, which leaves the tables partly filled and the file unsaved.
        /// </summary>
        public void read_para_from_xml()
        {

            // This default survives only if the lang lookup below throws; a successful load always
            // overwrites it.
            str_language = "ZH";         //默认中文

            //读取settings.xml文件
            XmlDocument doc = new XmlDocument();
            // Resolved against the process working directory, not the executable's folder, so
            // launching from another directory looks for the file there.
            doc.Load(Environment.CurrentDirectory + "\\settings.xml");
            XmlNode setting = doc.SelectSingleNode("Settings");    // 获得根节点
            XmlNode lang = setting.SelectSingleNode("lang");       // 遍历节点，以选择lang设置
            str_language = lang.Attributes["Type"].Value; //当前语言设置

            foreach (XmlNode variables in lang.SelectNodes("Variable")) //遍历语言选择的变量
            {
                // One row per Variable child of lang, with the EN and ZH texts side by side under
                // the same Sort key.
                dt_Lang.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["EN"].Value, variables.Attributes["ZH"].Value });
            }

            foreach (XmlNode variables in setting.SelectSingleNode("Admin").SelectNodes("Variable")) //遍历管理员变量
            {
                dt_Admin.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["ReadOnly"].Value });
            }

            //modbus
            XmlNode modbusdevice = setting.SelectSingleNode("ModbusDevice");
            XmlNodeList ls_modbusgroup = modbusdevice.SelectNodes("ModbusGroup");
            // ireg is reused: first as the group index into reg_num, then reset before each group
            // as a variable's offset within its group.
            int ireg = 0;
            foreach (XmlNode modbusgroups in ls_modbusgroup) //遍历modbus组
            {
                // Start and Length are stored as strings; read_modbusgroup_from_bms converts them
                // again on every read.
                dt_modbusgroup.Rows.Add(new object[] { modbusgroups.Attributes["Sort"].Value, modbusgroups.Attributes["Enable"].Value, modbusgroups.Attributes["Name"].Value, modbusgroups.Attributes["Description"].Value,
                                                       modbusgroups.Attributes["Type"].Value, modbusgroups.Attributes["Start"].Value, modbusgroups.Attributes["Length"].Value });
                // A non-numeric Start throws FormatException here, after this group's row has
                // already been added.
                reg_num[ireg] = Convert.ToInt32(modbusgroups.Attributes["Start"].Value);
                ireg++;
            }

            // 设置：版本信息 --遍历变量 reg_num[0]
            ireg = 0;
            // Takes the first ModbusGroup, and each later group is reached through NextSibling.
            // The groups must therefore follow one another directly in the file, in the same order
            // used to fill reg_num, with no other nodes between them.
            XmlNode versionnode = modbusdevice.SelectSingleNode("ModbusGroup");
            foreach (XmlNode variables in versionnode.SelectNodes("Variable")) //遍历变量
            {
                // Addresses run consecutively from the group's Start, one register per variable.
                // With Start 4096, three variables get VarAddress 4096, 4097 and 4098 and Sort 0,
                // 1 and 2. Values already in the file are overwritten, and the save at the end
                // makes the change permanent.
                variables.Attributes["VarAddress"].Value = (reg_num[0] + ireg).ToString();
                variables.Attributes["Sort"].Value = ireg.ToString();
                ireg++;
                // Value is seeded with 0 and Value_View with a single space; both columns are
                // string-typed, so the 0 is stored as "0".
                dt_Version.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["Name"].Value,
                                                           variables.Attributes["Description"].Value, variables.Attributes["Type"].Value, variables.Attributes["VarAddress"].Value, variables.Attributes["VarType"].Value,
                                                           variables.Attributes["Gain"].Value, variables.Attributes["Offset"].Value,0," "});
            }

            //参数设置--变量  reg_num[1]
            ireg = 0;
            // The parameter group is whatever node follows the version group; reg_num[1] is its
            // start only if that node is also the second ModbusGroup.
            XmlNode paranode = versionnode.NextSibling;
            foreach (XmlNode variables in paranode.SelectNodes("Variable")) //遍历变量
            {
                variables.Attributes["VarAddress"].Value = (reg_num[1] + ireg).ToString();
                variables.Attributes["Sort"].Value = ireg.ToString();
                ireg++;
                dt_Config_para.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["Name"].Value,
                                                           variables.Attributes["Description"].Value, variables.Attributes["Type"].Value, variables.Attributes["VarAddress"].Value, variables.Attributes["VarType"].Value,
                                                           variables.Attributes["Gain"].Value, variables.Attributes["Offset"].Value,0," "});
            }

            //保护参数--变量  reg_num[2]
            ireg = 0;
            // Same sibling rule again: the protection group must be the third group for reg_num[2]
            // to apply.
            XmlNode protectparanode = paranode.NextSibling;
            foreach (XmlNode variables in protectparanode.SelectNodes("Variable")) //遍历变量
            {
                variables.Attributes["VarAddress"].Value = (reg_num[2] + ireg).ToString();
                variables.Attributes["Sort"].Value = ireg.ToString();
                ireg++;
                dt_Protect_Para.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["Name"].Value,
                                                           variables.Attributes["Description"].Value, variables.Attributes["Type"].Value, variables.Attributes["VarAddress"].Value, variables.Attributes["VarType"].Value,
                                                           variables.Attributes["Gain"].Value, variables.Attributes["Offset"].Value,0," "});
            }

            //参数校准--变量  reg_num[3]
            ireg = 0;
            XmlNode calibrationparanode = protectparanode.NextSibling;
            foreach (XmlNode variables in calibrationparanode.SelectNodes("Variable")) //遍历变量
            {
                variables.Attributes["VarAddress"].Value = (reg_num[3] + ireg).ToString();
                variables.Attributes["Sort"].Value = ireg.ToString();
                ireg++;
                dt_Calibration_Para.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["Name"].Value,
                                                           variables.Attributes["Description"].Value, variables.Attributes["Type"].Value, variables.Attributes["VarAddress"].Value, variables.Attributes["VarType"].Value,
                                                           variables.Attributes["Gain"].Value, variables.Attributes["Offset"].Value,0," "});
            }

            //电池包信息--变量  reg_num[4]

            ireg = 0;
            // Fifth group; its rows also drive the flag tables below.
            XmlNode packinfonode = calibrationparanode.NextSibling;
            foreach (XmlNode variables in packinfonode.SelectNodes("Variable")) //遍历变量
            {
                variables.Attributes["VarAddress"].Value = (reg_num[4] + ireg).ToString();
                variables.Attributes["Sort"].Value = ireg.ToString();
                ireg++;
                dt_PackInfo.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["Name"].Value,
                                             variables.Attributes["Description"].Value, variables.Attributes["Type"].Value, variables.Attributes["VarAddress"].Value, variables.Attributes["VarType"].Value,
                                             variables.Attributes["Gain"].Value, variables.Attributes["Offset"].Value, 0, " "});
                // A case-sensitive substring test, so any variable whose Name contains Protect
                // contributes its Flag children. The two tests are independent, so a name matching
                // both fills both tables.
                if (variables.Attributes["Name"].Value.Contains("Protect"))   //保护位
                {
                    foreach (XmlNode flags in variables.SelectNodes("Flag"))
                    {
                        // Flag Sort values come from the file unchanged; unlike variables, they
                        // are not renumbered.
                        dt_Protectbit.Rows.Add(new object[] { flags.Attributes["Sort"].Value, flags.Attributes["Enable"].Value, flags.Attributes["Name"].Value, flags.Attributes["Description"].Value,"0"});
                    }
                }
                if (variables.Attributes["Name"].Value.Contains("PackStatus"))   //状态位
                {
                    foreach (XmlNode flags in variables.SelectNodes("Flag"))
                    {
                        dt_Status.Rows.Add(new object[] { flags.Attributes["Sort"].Value, flags.Attributes["Enable"].Value, flags.Attributes["Name"].Value, flags.Attributes["Description"].Value,"0"});
                    }
                }
            }

            //单体电压--变量  reg_num[5]
            ireg = 0;
            // From here the order is cell voltages, temperatures, power-down, alarm parameters and
            // alarm info, matching reg_num[5] through reg_num[9].
            XmlNode vcellnode = packinfonode.NextSibling;
            foreach (XmlNode variables in vcellnode.SelectNodes("Variable")) //遍历变量
            {
                variables.Attributes["VarAddress"].Value = (reg_num[5] + ireg).ToString();
                variables.Attributes["Sort"].Value = ireg.ToString();
                ireg++;
                dt_Vcell.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["Name"].Value,
                                                           variables.Attributes["Description"].Value, variables.Attributes["Type"].Value,variables.Attributes["VarAddress"].Value, variables.Attributes["VarType"].Value,
                                                           variables.Attributes["Gain"].Value, variables.Attributes["Offset"].Value,0," "});
            }

            //单体温度信息--变量  reg_num[6]
            ireg = 0;
            XmlNode tempnode = vcellnode.NextSibling;
            foreach (XmlNode variables in tempnode.SelectNodes("Variable")) //遍历变量
            {
                variables.Attributes["VarAddress"].Value = (reg_num[6] + ireg).ToString();
                variables.Attributes["Sort"].Value = ireg.ToString();
                ireg++;
                dt_Temp.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["Name"].Value,
                                                           variables.Attributes["Description"].Value, variables.Attributes["Type"].Value, variables.Attributes["VarAddress"].Value, variables.Attributes["VarType"].Value,
                                                           variables.Attributes["Gain"].Value, variables.Attributes["Offset"].Value,0," "});
            }

            //掉电检测信息--变量  reg_num[7]
            ireg = 0;
            XmlNode powerdownnode = tempnode.NextSibling;
            foreach (XmlNode variables in powerdownnode.SelectNodes("Variable")) //遍历变量
            {
                variables.Attributes["VarAddress"].Value = (reg_num[7] + ireg).ToString();
                variables.Attributes["Sort"].Value = ireg.ToString();
                ireg++;
                dt_PowerDown.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["Name"].Value,
                                                           variables.Attributes["Description"].Value, variables.Attributes["Type"].Value, variables.Attributes["VarAddress"].Value, variables.Attributes["VarType"].Value,
                                                           variables.Attributes["Gain"].Value, variables.Attributes["Offset"].Value,0," "});
            }
            //报警参数--变量  reg_num[8]

            ireg = 0;
            XmlNode alarmparanode = powerdownnode.NextSibling;
            foreach (XmlNode variables in alarmparanode.SelectNodes("Variable")) //遍历变量
            {
                variables.Attributes["VarAddress"].Value = (reg_num[8] + ireg).ToString();
                variables.Attributes["Sort"].Value = ireg.ToString();
                ireg++;
                dt_AlarmPara.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["Name"].Value,
                                                           variables.Attributes["Description"].Value, variables.Attributes["Type"].Value, variables.Attributes["VarAddress"].Value, variables.Attributes["VarType"].Value,
                                                           variables.Attributes["Gain"].Value, variables.Attributes["Offset"].Value,0," "});
            }
            //报警信息--变量  reg_num[9]

            ireg = 0;
            // The alarm info group is located as the sibling after the alarm parameter group. Its
            // addresses are computed from reg_num[9], its own group's Start.
            foreach (XmlNode variables in alarmparanode.NextSibling.SelectNodes("Variable")) //遍历变量
            {
                variables.Attributes["VarAddress"].Value = (reg_num[9] + ireg).ToString();
                variables.Attributes["Sort"].Value = ireg.ToString();
                ireg++;
                dt_AlarmInfo.Rows.Add(new object[] { variables.Attributes["Sort"].Value, variables.Attributes["Enable"].Value, variables.Attributes["Name"].Value,
                                                           variables.Attributes["Description"].Value, variables.Attributes["Type"].Value, variables.Attributes["VarAddress"].Value, variables.Attributes["VarType"].Value,
                                                           variables.Attributes["Gain"].Value, variables.Attributes["Offset"].Value,0," "});
            }




            // Reached only if every step above succeeded; an exception earlier leaves settings.xml
            // untouched, while the tables keep whatever rows were already added.
            doc.Save(Environment.CurrentDirectory + "\\settings.xml");
        }

        /// <summary>
        /// Sort is the row index into dt_modbusgroup. dt must be the table filled from that same
        /// group, with at least Length rows in register order, because values are written by row
        /// position and not by VarAddress.
        /// </summary>
        public void read_modbusgroup_from_bms(int Sort, DataTable dt)     //读取modbusgroup 数据并解析到datatable
        {
            string start = "";
            int length = 0;
            int n = 0, i = 0;

            if (!GlobalVarAndFunc.write_modbus && !GlobalVarAndFunc.update_firmware)
            {
                // Every exception is swallowed, including a bad row index or a failed conversion.
                // A failed call therefore leaves dt partly updated, and the only signal is
                // test_error, which counts failed bus reads alone.
                try
                {
                    start = GlobalVarAndFunc.dt_modbusgroup.Rows[Sort]["Start"].ToString();   //起始地址
                    length = Convert.ToInt32(GlobalVarAndFunc.dt_modbusgroup.Rows[Sort]["Length"]);        //长度

                    // Reads are split into requests of at most 100 registers. A Length of 250
                    // gives n1 = 2 and n2 = 50, so requests go to Start, Start+100 and Start+200
                    // with sizes 100, 100 and 50.
                    int n_length = 100;
                    int n1 = length / n_length;
                    int n2 = length % n_length;

                    for (n = 0; n < n1; n++)
                    {
                        // A 50 ms pause comes before every request, so a 250-register group blocks
                        // the calling thread for at least 150 ms plus bus time.
                        Thread.Sleep(50);
                        // The register address is passed as decimal text; failure is reported
                        // through IsSuccess.
                        OperateResult<ushort[]> result = GlobalVarAndFunc.modbus.ReadUInt16((Convert.ToInt32(start) + n * n_length).ToString(), (ushort)n_length);
                        if (result.IsSuccess)
                        {
                            for (i = 0; i < n_length; i++)
                            {
                                // The row index equals the register offset from Start: register
                                // Start+137 lands in row 137.
                                dt.Rows[i + n * n_length]["Value"] = result.Content[i];       //数据保存

                            }
                            GlobalVarAndFunc.test_ok++;
                        }
                        else
                        {
                            // A failed chunk leaves those rows with their previous Value, and the
                            // loop still goes on to the next chunk.
                            GlobalVarAndFunc.test_error++;
                        }
                    }

                    // Runs only when Length is not a multiple of 100; a Length of 200 skips it.
                    if (n2 > 0)
                    {
                        Thread.Sleep(50);
                        OperateResult<ushort[]> result = GlobalVarAndFunc.modbus.ReadUInt16((Convert.ToInt32(start) + n1 * n_length).ToString(), (ushort)n2);
                        if (result.IsSuccess)
                        {
                            for (i = 0; i < n2; i++)
                            {
                                dt.Rows[i + n1 * n_length]["Value"] = result.Content[i];       //数据保存
                            }
                            GlobalVarAndFunc.test_ok++;
                        }
                        else
                        {
                            GlobalVarAndFunc.test_error++;
                        }
                    }


                    // Covers all Length rows even when a chunk failed, so stale values are
                    // rescaled as well.
                    for (n = 0; n < length; n++)     //解析数据到Value_View
                    {
                        // Value_View = (Value - Offset) / Gain, with the subtraction in integers
                        // and the division in float. Value 3300, Offset 0 and Gain 1000 give 3.3.
                        // A Gain of 0 yields Infinity or NaN text instead of throwing. A
                        // non-numeric field throws, and the exception is swallowed, leaving the
                        // later rows unscaled.
                        dt.Rows[n]["Value_View"] = ((Convert.ToInt32(dt.Rows[n]["Value"]) - Convert.ToInt32(dt.Rows[n]["Offset"]))/Convert.ToSingle(dt.Rows[n]["Gain"])).ToString();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes each non-empty table of the DataSet as one sheet, with every cell as text.
        /// Returns true only after the file is written. Any error, including invalid input, is
        /// shown in a message box and returns false.
        /// </summary>
        public static bool DataTableToExcel(DataSet dataSet, string Outpath)
        {
            bool result = false;
            try
            {
                // Bad input is turned into an exception so that it goes through the same
                // message-box path as a write failure.
                if (dataSet == null || dataSet.Tables == null || dataSet.Tables.Count == 0 || string.IsNullOrEmpty(Outpath))
                {
                    throw new Exception("输入的DataSet或路径异常");
                }
                int sheetIndex = 0;
                IWorkbook workbook = null;

                // The last five characters pick the format. "report.xlsx" ends in ".xlsx";
                // "data.xls" ends in "a.xls", which still contains ".xls"; "out.csv" ends in
                // "t.csv", falls to the default and is saved as "out.csv.xls". A path shorter than
                // five characters throws and lands in the catch.
                string fileExt = Outpath.Trim().Substring(Outpath.Length - 5);
                // This test must come first because ".xlsx" also contains ".xls".
                if (fileExt.Contains(".xlsx"))
                {
                    workbook = new XSSFWorkbook();
                }
                else if (fileExt.Contains(".xls"))
                {
                    workbook = new HSSFWorkbook();
                }
                else
                {
                    //其他情况默认保存为Excel2003版本格式
                    Outpath = Outpath.Trim() + ".xls";
                    workbook = new HSSFWorkbook();
                }
                foreach (DataTable dataTable in dataSet.Tables)
                {
                    // The counter advances before the empty check, so skipped tables still use up
                    // a number: if the second table is empty, an unnamed third table becomes
                    // sheet3.
                    sheetIndex++;
                    //默认sheet名称为sheet1，2，3等
                    //如果自定义表名则使用自定义的表名
                    string sheetName = (string.IsNullOrEmpty(dataTable.TableName) ? ("sheet" + sheetIndex) : dataTable.TableName);
                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        // A table with no rows gets no sheet at all, so its column headers are not
                        // exported either.
                        ISheet sheet = workbook.CreateSheet(sheetName);
                        int rowCount = dataTable.Rows.Count;
                        int colCount = dataTable.Columns.Count;
                        //自定义表头,将DataTable的列名写入表头行
                        IRow headerRow = sheet.CreateRow(0);
                        for (int i = 0; i < colCount; i++)
                        {
                            // Sheet row 0 holds the column names, so data rows are shifted down by
                            // one.
                            headerRow.CreateCell(i).SetCellValue(dataTable.Columns[i].ColumnName);
                        }
                        //写入数据
                        for (int row = 0; row < rowCount; row++)
                        {
                            IRow dataRow = sheet.CreateRow(row + 1);
                            for (int i = 0; i < colCount; i++)
                            {
                                // Every value goes through ToString, so numbers and dates become
                                // text cells and DBNull becomes an empty string.
                                dataRow.CreateCell(i).SetCellValue(dataTable.Rows[row][i].ToString());

                            }
                        }
                    }
                }
                // File.Create replaces any existing file at the path.
                using (FileStream fs = File.Create(Outpath))
                {
                    workbook.Write(fs, false);
                    result = true;
                }
                return result;
            }
            catch (Exception ex)
            {
                // Shows the full exception text, so this method must be called where a message box
                // can appear.
                MessageBox.Show(ex.ToString());
                //出错返回false
                return false;
            }
        }

        /// <summary>
        /// Reads every sheet of an .xlsx or .xls file into a DataTable named after the sheet.
        /// Returns null on any exception and an empty DataSet when the path contains neither
        /// extension, so callers must handle both cases.
        /// </summary>
        public static DataSet ExcelToDataSet(string filePath, bool isFirstLineColumnName)
        {
            FileStream fs = null;
            DataSet ds = new DataSet();
            IWorkbook workbook = null;
            ISheet sheet = null;
            IRow row = null;
            ICell cell = null;
            // Declared outside the sheet loop, but it only ever changes to 1, and the flag is the
            // same for every sheet.
            int startRow = 0;
            try
            {
                using (fs = File.OpenRead(filePath))
                {
                    // IndexOf finds the extension anywhere in the path, not only at the end. .xlsx
                    // is tested first because it also contains .xls, and the > 0 test ignores a
                    // match at index 0.
                    if (filePath.IndexOf(".xlsx") > 0) // 2007版本  
                        workbook = new XSSFWorkbook(fs);
                    else if (filePath.IndexOf(".xls") > 0) // 2003版本  
                        workbook = new HSSFWorkbook(fs);
                    if (workbook != null)
                    {
                        for (int k = 0; k < workbook.NumberOfSheets; k++)
                        {
                            sheet = workbook.GetSheetAt(k);

                            DataTable dt = new DataTable();
                            dt.TableName = sheet.SheetName;
                            if (sheet != null)
                            {
                                // LastRowNum is the zero-based index of the last row, hence the <=
                                // bound below. A sheet holding a single row (index 0) fails the >
                                // 0 test and yields an empty table with no columns.
                                int rowCount = sheet.LastRowNum; // 总行数  
                                if (rowCount > 0)
                                {
                                    IRow firstRow = sheet.GetRow(0); // 第一行  
                                    // LastCellNum is one past the last cell index, so it serves as
                                    // an exclusive bound. Every row's width comes from the first
                                    // row, and cells beyond it are ignored.
                                    int cellCount = firstRow.LastCellNum; // 总列数  

                                    //构建datatable的列  
                                    if (isFirstLineColumnName)
                                    {
                                        startRow = 1; //如果第一行是列名，则从第二行开始读取  
                                        for (int i = firstRow.FirstCellNum; i < cellCount; ++i)
                                        {
                                            cell = firstRow.GetCell(i);
                                            if (cell != null)
                                            {
                                                // Null header cells are skipped, so they produce no
                                                // column.
                                                if (cell.StringCellValue != null)
                                                {
                                                    DataColumn column = new DataColumn(cell.StringCellValue);
                                                    dt.Columns.Add(column);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        for (int i = firstRow.FirstCellNum; i < cellCount; ++i)
                                        {
                                            // Generated names are one-based: the cell at index 0
                                            // becomes column1.
                                            DataColumn column = new DataColumn("column" + (i + 1));
                                            dt.Columns.Add(column);
                                        }
                                    }
                                    //构建datatable的内容  
                                    for (int i = startRow; i <= rowCount; ++i)
                                    {
                                        row = sheet.GetRow(i);
                                        // Rows never created in the sheet are skipped, so blank
                                        // sheet rows disappear instead of becoming empty DataRows.
                                        if (row == null) continue;
                                        DataRow dr = dt.NewRow();
                                        // Fields are addressed by the cell's sheet index j, so the
                                        // DataRow columns must line up with the sheet columns
                                        // starting at index 0.
                                        for (int j = row.FirstCellNum; j < cellCount; ++j)
                                        {
                                            cell = row.GetCell(j);
                                            if (cell == null)
                                            {
                                                dr[j] = "";
                                            }
                                            else
                                            {
                                                // Only blank, numeric and string cells are handled.
                                                // Formula, boolean and error cells match no case and
                                                // leave their field DBNull.
                                                switch (cell.CellType)
                                                {
                                                    case CellType.Blank:
                                                        dr[j] = "";
                                                        break;
                                                    case CellType.Numeric:
                                                        // Numeric cells whose style uses one of these format
                                                        // indexes are stored as DateTime; all other numeric
                                                        // cells are stored as double.
                                                        short format = cell.CellStyle.DataFormat;
                                                        //对时间格式（2015.12.5、2015/12/5、2015-12-5等）的处理
                                                        if (format == 14 || format == 31 || format == 57 || format == 58)
                                                            dr[j] = cell.DateCellValue;
                                                        else
                                                            dr[j] = cell.NumericCellValue;
                                                        break;
                                                    case CellType.String:
                                                        dr[j] = cell.StringCellValue;
                                                        break;
                                                }
                                            }
                                        }
                                        dt.Rows.Add(dr);
                                    }

                                }
                            }
                            // Every sheet adds a table, even one too short to read, so the table
                            // count equals the sheet count.
                            ds.Tables.Add(dt);
                        }

                    }
                }
                // The using block has already closed the file stream when the DataSet is returned.
                return ds;
            }
            catch (Exception ex)
            {
                //出错返回 null
                return null;
            }
        }




    }
}
