/*
 * Tests the song pack steps of IAVT_Convert. ModifySongParam appends a new song row to the normal
 * and nico song lists and three texts to the UTF-16 text table. CreateDummies writes beat, curve,
 * TRD and event files for the new song into the shared temp folder. Each test builds its expected
 * output from the bundled resources or a table it writes itself, then compares the results line by
 * line or byte by byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IAVT_Convert_Module;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IAVTModTools.Tests
{
    /// <summary>
    /// The song pack steps share the program's temp folder, so they run one after another in this class.
    /// </summary>
    public class SongPackJobTests
    {
        private static readonly string APP_PATH = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string TEMP_PATH = APP_PATH + "temp\\";
        // Mono's test host leaves the trailing separator off the base folder, so the libraries'
        // temp lands beside it there; the linked resources are found inside it either way.
        private static readonly string RESOURCES_PATH = Path.Combine(APP_PATH, "resources") + "\\";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with an empty temp
        /// folder and never compares files left by an earlier one.
        /// </summary>
        public SongPackJobTests()
        {
            if (Directory.Exists(TEMP_PATH))
            {
                Directory.Delete(TEMP_PATH, true);
            }
            Directory.CreateDirectory(TEMP_PATH);
        }

        private static string[] ReadLines(string path)
        {
            // Expected and produced CSVs are both decoded as Shift-JIS, so their lines compare as
            // the same text.
            return File.ReadAllLines(path, Encoding.GetEncoding("shift-jis"));
        }

        [Fact]
        public void ModifySongParamAddsTheSongToBothListsAndItsTextsToTheTable()
        {
            string songid = IAVT_Convert.ModifySongParam(RESOURCES_PATH, "Artist2", "Name2", "150", new TimeSpan(0, 3, 5));

            Assert.Equal("2", songid);
            // With the bundled lists the new id is 2, and the text ids follow it (920000, 920100,
            // 920200). The duration 3 min 5 s becomes 3:5. The {0} slot gets 1 in the normal list
            // and 999 in the nico list.
            string row = "2,Name2,Name2,Artist2,920000,920100,920200,3:5,0,150,{0},0,,0,1,3,7,M2_D1,M2_D2,M2_D3,PV,0.5,0.6,0.7,4,5,6,0";
            string[] bundled = ReadLines(RESOURCES_PATH + "song_list_param.csv");
            Assert.Equal(bundled.Concat(new[] { string.Format(row, 1) }), ReadLines(TEMP_PATH + "song_list_param.csv"));
            Assert.Equal(ReadLines(RESOURCES_PATH + "song_list_param_nico.csv").Concat(new[] { string.Format(row, 999) }), ReadLines(TEMP_PATH + "song_list_param_nico.csv"));

            byte[] table = File.ReadAllBytes(RESOURCES_PATH + "d2a_text_jp.u16");
            byte[] texts = Encoding.Unicode.GetBytes("\r\n920000\tName2\tM2・曲名\t\t\r\n920100\tArtist2\tM2・アーティスト名\t\t\r\n920200\tArtist2\tM2・クレジット\t\t");
            // The three new text lines must go in before the table's last 66 bytes, which are 33
            // UTF-16 code units.
            Assert.Equal(table.Take(table.Length - 66).Concat(texts).Concat(table.Skip(table.Length - 66)), File.ReadAllBytes(TEMP_PATH + "d2a_text_jp.u16"));
        }

        [Fact]
        public void ModifySongParamSkipsReservedIdsAndFollowsTheHighestScoreId()
        {
            string folder = Path.Combine(APP_PATH, "table") + "\\";
            Directory.CreateDirectory(folder);
            string header = ReadLines(RESOURCES_PATH + "song_list_param.csv")[0];
            // Each row ends with three score numbers, score-2, score-1 and score, so row(5, 12)
            // ends 10,11,12,0.
            Func<int, int, string> row = (id, score) => id + ",S,S,A,9" + id + "0000,9" + id + "0100,9" + id + "0200,3:0,0,120,1,0,,0,1,3,7,M" + id + "_D1,M" + id + "_D2,M" + id + "_D3,PV,0.5,0.6,0.7," + (score - 2) + "," + (score - 1) + "," + score + ",0";
            string csv = string.Join("\r\n", header, row(3, 9), row(5, 12), row(998, 10), row(999, 11)) + "\r\n";
            File.WriteAllText(folder + "song_list_param.csv", csv);
            File.WriteAllText(folder + "song_list_param_nico.csv", csv);
            // ModifySongParam also reads the text table from the given folder, and overwrite is on
            // so a rerun does not fail.
            File.Copy(RESOURCES_PATH + "d2a_text_jp.u16", folder + "d2a_text_jp.u16", true);

            // The highest id is 999, but the result is 6, one past 5, so 998 and 999 are left out.
            // The new scores 13 to 15 follow the highest score, 12, not the score on the last row.
            Assert.Equal("6", IAVT_Convert.ModifySongParam(folder, "A", "N", "120", TimeSpan.FromSeconds(90)));
            Assert.EndsWith(",13,14,15,0", ReadLines(TEMP_PATH + "song_list_param.csv").Last());
        }

        [Fact]
        public void CreateDummiesWritesTheChartFilesForEachDifficulty()
        {
            IAVT_Convert.CreateDummies("120", "10", "2");

            string template = new StreamReader(typeof(IAVT_Convert).Assembly.GetManifestResourceStream("IAVT_Info_Creator.M000_D1_CRV.txt")).ReadToEnd();
            foreach (string level in new[] { "D1", "D2", "D3" })
            {
                JArray beats = (JArray)JArray.Parse(File.ReadAllText(TEMP_PATH + "M2_" + level + "_MID.txt"))[0];
                Assert.Equal(21, beats.Count);
                // These numbers agree: 10 seconds at 120 a minute is 20 beats, giving 21 entries
                // counting tick 0, and 9600 / 20 = 480 ticks a beat.
                Assert.Equal(9600, (int)beats.Last["tick"]);
                Assert.Equal(10.0, (double)beats.Last["time"]);
                // The curve file must equal the embedded template unchanged for every difficulty.
                Assert.Equal(template, File.ReadAllText(TEMP_PATH + "M2_" + level + "_CRV.txt"));
                Assert.Contains("\"time\":9.812", File.ReadAllText(TEMP_PATH + "M2_" + level + "_TRD.txt"));
            }
            Assert.Contains("file=\"IA_PV_M2\"", File.ReadAllText(TEMP_PATH + "IA_PV_M2.event"));
        }
    }
}
