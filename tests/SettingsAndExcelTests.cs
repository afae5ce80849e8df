/*
 * Tests check that loading settings.xml fills each group table with one row per register, numbered
 * from that group's Start address, and writes the result back to the file. They also check that
 * Excel export and import round-trip sheet names, header names and cell text. Other tests check
 * that export drops tables without rows, adds ".xls" to other file endings, and reads unknown or
 * missing files as an empty set or null.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using WindowsFormsApp1;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    /// <summary>
    /// The "BMS" collection shares one BmsFixture, whose Folder holds the settings.xml these tests
    /// read.
    /// </summary>
    [Collection("BMS")]
    public class SettingsAndExcelTests
    {
        private readonly BmsFixture fixture;

        public SettingsAndExcelTests(BmsFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void SettingsFillEveryTableFromEachGroupsOwnStartAndAreRewritten()
        {
            DataTable[] tables = { GlobalVarAndFunc.dt_Version, GlobalVarAndFunc.dt_Config_para, GlobalVarAndFunc.dt_Protect_Para, GlobalVarAndFunc.dt_Calibration_Para,
                                   GlobalVarAndFunc.dt_PackInfo, GlobalVarAndFunc.dt_Vcell, GlobalVarAndFunc.dt_Temp, GlobalVarAndFunc.dt_PowerDown,
                                   GlobalVarAndFunc.dt_AlarmPara, GlobalVarAndFunc.dt_AlarmInfo };
            Assert.Equal("ZH", GlobalVarAndFunc.str_language);
            Assert.Equal(3, GlobalVarAndFunc.dt_Lang.Rows.Count);
            Assert.Equal(2, GlobalVarAndFunc.dt_Admin.Rows.Count);
            Assert.Equal(10, GlobalVarAndFunc.dt_modbusgroup.Rows.Count);
            for (int g = 0; g < tables.Length; g++)
            {
                int start = int.Parse(GlobalVarAndFunc.dt_modbusgroup.Rows[g]["Start"].ToString());
                Assert.Equal(start, GlobalVarAndFunc.reg_num[g]);
                Assert.Equal(GlobalVarAndFunc.dt_modbusgroup.Rows[g]["Length"].ToString(), tables[g].Rows.Count.ToString());
                for (int i = 0; i < tables[g].Rows.Count; i++)
                {
                    // Row i must have VarAddress start+i and Sort i; with a Start of 900, row 2
                    // has address "902".
                    Assert.Equal((start + i).ToString(), tables[g].Rows[i]["VarAddress"]);
                    Assert.Equal(i.ToString(), tables[g].Rows[i]["Sort"]);
                }
            }
            Assert.Equal("902", GlobalVarAndFunc.dt_AlarmInfo.Rows[2]["VarAddress"]);
            Assert.Equal(new[] { "CellOverVoltage", "CellUnderVoltage", "ChargeOverCurrent", "OverTemperature" },
                         GlobalVarAndFunc.dt_Protectbit.Rows.Cast<DataRow>().Select(r => r["Name"].ToString()));
            Assert.Equal(new[] { "Charging", "Discharging", "Balancing" },
                         GlobalVarAndFunc.dt_Status.Rows.Cast<DataRow>().Select(r => r["Name"].ToString()));

            XmlDocument saved = new XmlDocument();
            saved.Load(Path.Combine(fixture.Folder, "settings.xml"));
            // XPath counts from 1, so Variable[3] is the same variable as row index 2 checked
            // above, now read from the saved file.
            XmlElement variable = (XmlElement)saved.SelectSingleNode("//ModbusGroup[@Name='AlarmInfo']/Variable[3]");
            Assert.Equal("902", variable.GetAttribute("VarAddress"));
            Assert.Equal("2", variable.GetAttribute("Sort"));
        }

        /// <summary>
        /// The workbook has three sheets: Vcell with two columns and two rows, including the text
        /// "3.5", Temp with one column and one row, and Empty with a column but no rows.
        /// </summary>
        private static DataSet Book()
        {
            DataSet dataSet = new DataSet();
            DataTable cells = dataSet.Tables.Add("Vcell");
            cells.Columns.Add("Name");
            cells.Columns.Add("Value");
            cells.Rows.Add("Cell1", "3650");
            cells.Rows.Add("Cell2", "3.5");
            DataTable temps = dataSet.Tables.Add("Temp");
            temps.Columns.Add("Name");
            temps.Rows.Add("Temp1");
            dataSet.Tables.Add("Empty").Columns.Add("Name");
            return dataSet;
        }

        [Theory]
        [InlineData("book.xlsx")]
        [InlineData("book.xls")]
        public void ExcelRoundTripKeepsSheetsColumnsAndTextAndSkipsEmptyTables(string name)
        {
            string path = Path.Combine(fixture.Folder, name);
            Assert.True(GlobalVarAndFunc.DataTableToExcel(Book(), path));

            DataSet read = GlobalVarAndFunc.ExcelToDataSet(path, true);
            // Only two sheets come back, because the Empty table with no rows is not written.
            Assert.Equal(new[] { "Vcell", "Temp" }, read.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal(new[] { "Name", "Value" }, read.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Every cell comes back as its original string, so "3650" and "3.5" are not turned
            // into numbers.
            Assert.Equal(new object[] { "Cell1", "3650", "Cell2", "3.5" }, read.Tables[0].Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
            Assert.Equal(new object[] { "Temp1" }, read.Tables[1].Rows[0].ItemArray);
        }

        [Fact]
        public void ExcelEndings()
        {
            string other = Path.Combine(fixture.Folder, "book.dat");
            // Export still reports success for a ".dat" name, but the file is written under that
            // name plus ".xls".
            Assert.True(GlobalVarAndFunc.DataTableToExcel(Book(), other));
            Assert.False(File.Exists(other));
            Assert.Equal(2, GlobalVarAndFunc.ExcelToDataSet(other + ".xls", true).Tables.Count);

            string text = Path.Combine(fixture.Folder, "book.txt");
            File.WriteAllText(text, "Name\nCell1\n");
            // A ".txt" file is not read as a workbook and gives a set with no tables.
            Assert.Empty(GlobalVarAndFunc.ExcelToDataSet(text, true).Tables);
            // A missing workbook gives null rather than an empty set.
            Assert.Null(GlobalVarAndFunc.ExcelToDataSet(Path.Combine(fixture.Folder, "missing.xlsx"), true));
        }
    }
}
