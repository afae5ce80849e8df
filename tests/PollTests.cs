using System;
using System.Data;
using System.IO;
using System.Linq;
using WindowsFormsApp1;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    [Collection("BMS")]
    public class PollTests
    {
        private readonly BmsFixture fixture;

        public PollTests(BmsFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Each row's column as text, in row order, so a whole column can be compared in one
        /// Assert.Equal.
        /// </summary>
        private static string[] Values(DataTable table, string column)
        {
            return table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();
        }

        [Fact]
        public void PackInformationIsReadAndScaled()
        {
            // Placed from register 400 on; Value must hold them raw and Value_View as the program
            // shows them, e.g. 5230 as 52.3 and 875 as 87.5.
            ushort[] registers = { 5230, 31050, 875, 5, 2 };
            registers.CopyTo(fixture.Bms.Registers, 400);

            fixture.Global.read_modbusgroup_from_bms(4, GlobalVarAndFunc.dt_PackInfo);

            Assert.Equal(new[] { "5230", "31050", "875", "5", "2" }, Values(GlobalVarAndFunc.dt_PackInfo, "Value"));
            Assert.Equal(new[] { "52.3", "10.5", "87.5", "5", "2" }, Values(GlobalVarAndFunc.dt_PackInfo, "Value_View"));
        }

        [Fact]
        public void LongGroupIsReadInBlocksOfHundredAndTheRest()
        {
            // A private copy of the cell table's schema with 250 rows for registers 20000 to
            // 20249, each register set to its index plus one, so a block read at the wrong place
            // shows as a wrong value.
            DataTable table = GlobalVarAndFunc.dt_Vcell.Clone();
            for (int i = 0; i < 250; i++)
            {
                table.Rows.Add(i.ToString(), "1", "Cell", "", "R", (20000 + i).ToString(), "UINT16", "1", "0", 0, " ");
                fixture.Bms.Registers[20000 + i] = (ushort)(i + 1);
            }
            // RemoveAt(10) in the finally assumes this row lands at index 10, that is, that the
            // group table held ten rows before it.
            GlobalVarAndFunc.dt_modbusgroup.Rows.Add("10", "1", "Long", "", "R", "20000", "250");
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                fixture.Global.read_modbusgroup_from_bms(10, table);
            }
            finally
            {
                Console.SetOut(console);
                GlobalVarAndFunc.dt_modbusgroup.Rows.RemoveAt(10);
            }

            Assert.Equal(new[] { "03 read 20000 count 100", "03 read 20100 count 100", "03 read 20200 count 50" },
                         log.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(Enumerable.Range(1, 250).Select(v => v.ToString()), Values(table, "Value"));
        }

        [Fact]
        public void NothingIsReadWhileWritingOrUpdatingOrWithoutAnswer()
        {
            fixture.Global.read_modbusgroup_from_bms(5, GlobalVarAndFunc.dt_Vcell);
            string[] before = Values(GlobalVarAndFunc.dt_Vcell, "Value");
            // Changed after the baseline, so any read that did happen would show in the Value
            // column.
            fixture.Bms.Registers[500] = 4100;

            GlobalVarAndFunc.write_modbus = true;
            fixture.Global.read_modbusgroup_from_bms(5, GlobalVarAndFunc.dt_Vcell);
            GlobalVarAndFunc.write_modbus = false;
            GlobalVarAndFunc.update_firmware = true;
            fixture.Global.read_modbusgroup_from_bms(5, GlobalVarAndFunc.dt_Vcell);
            GlobalVarAndFunc.update_firmware = false;
            Assert.Equal(before, Values(GlobalVarAndFunc.dt_Vcell, "Value"));

            int errors = GlobalVarAndFunc.test_error;
            fixture.Bms.Stop();
            try
            {
                fixture.Global.read_modbusgroup_from_bms(5, GlobalVarAndFunc.dt_Vcell);
            }
            finally
            {
                fixture.Bms.Start();
            }
            Assert.Equal(errors + 1, GlobalVarAndFunc.test_error);
            Assert.Equal(before, Values(GlobalVarAndFunc.dt_Vcell, "Value"));
        }
    }
}
