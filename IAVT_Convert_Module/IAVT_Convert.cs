/*
 * Builds placeholder chart files and registers a new song in a game's song tables, and fetches
 * those tables from a device over FTP. GetFilesFromVita saves song_list_param.csv,
 * song_list_param_nico.csv and d2a_text_jp.u16 into a chosen folder. ModifySongParam reads them
 * from a folder, appends a new song row with the next free ID, writes the updated tables and text
 * file into TEMP_PATH, and returns that ID. CreateDummies takes a song id with a bpm and length
 * and writes three copies each of the MID, CRV, CIR and TRD files plus one .event file into
 * TEMP_PATH, named to match the Easy_file, Normal_file and Hard_file values set on the new row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using FileHelpers;
using Newtonsoft.Json;

namespace IAVT_Convert_Module
{
	class IAVT_MID
	{
		public String @event, text;
		public int data0, data1, duration, tick, track;
		public double time, time_on_key_up;

		public IAVT_MID()
		{
			this.@event = "textMeta";
			this.data0 = 0;
			this.data1 = 0;
			this.duration = 0;
			this.text = "beat,4";
			this.tick = 0;
			this.time = 0.0;
			this.time_on_key_up = 0.0;
			this.track = 0;
		}
	}
	class IAVT_CIR
	{
		public double time, angle, size;
		public string command;
		public double[] position;

		public IAVT_CIR()
		{
			this.time = 0.0;
			this.command = "set";
			this.position = new double[] { -0.35, -0.4 };
			this.angle = 0.0;
			this.size = 0.06;
		}
	}

	/// <summary>
	/// FileHelpers maps each comma-separated column to these fields in declaration order, and
	/// IgnoreFirst skips the header line when reading. Every column after ID is a string, so values
	/// are written back as they were read.
	/// </summary>
	[DelimitedRecord(",")]
	[IgnoreFirst()]
	class IAVT_SONG_PARAM
	{
		public int ID;
		public string Title_dev, Sort_text, Sort_p_text,
			Title_text_ID, Artist_text_ID, Credits_text_ID,
			Time,Chart_offset, bpm, Unlock_level, 
			DLC_group, Recommended_costume_ID, Recommended_button_sound_ID,
			Easy_stars, Normal_stars, Hard_stars,
			Easy_file, Normal_file, Hard_file,
			PVRTEType, Chart_speed_multiplier_EASY, Chart_speed_multiplier_NORMAL,
			Chart_speed_multiplier_HARD, Score_ID_Easy, Score_ID_Normal,
			Score_ID_Hard, Staff_roll_flag;
		public IAVT_SONG_PARAM()
		{
		}
	}

	public static class IAVT_Convert
	{
		private static string APP_PATH = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// All generated and modified files go to a temp folder under the application's base
		/// directory. The folder is not created here, so it must already exist for the writes to
		/// succeed.
		/// </summary>
		private static string TEMP_PATH = APP_PATH + "temp\\";

		private static string CreateDummyMID(int bpmVal, double lenVal)
		{
			// bpm 120 gives 0.5 s a beat, and a 10 s length gives 20 intervals. With bpm 0 the
			// beat becomes Infinity and intervals becomes 0.
			double secondsPerBeat = 60 / Convert.ToDouble(bpmVal), intervals = Math.Floor(lenVal / secondsPerBeat);
			// The outer list holds a single track list, so the JSON is an array containing one
			// array of events.
			List<IAVT_MID> intList = new List<IAVT_MID>();
			List<List<IAVT_MID>> fullList = new List<List<IAVT_MID>>();
			IAVT_MID midLink = new IAVT_MID();
			
			// The default entry at tick 0, time 0 comes first, and the loop then adds one entry
			// per beat, 480 ticks apart. With bpm 120 and length 10, this gives 21 entries, the
			// last at tick 9600 and time 10.0.
			intList.Add(midLink);
			int tick = 480;
			double dTime = secondsPerBeat;
			for (int i = 0; i < intervals; i++)
			{
				midLink = new IAVT_MID
				{
					@event = "textMeta",
					data0 = 0,
					data1 = 0,
					duration = 0,
					text = "beat,4",
					tick = tick,
					time = dTime,
					time_on_key_up = 0,
					track = 0
				};

				intList.Add(midLink);
				tick += 480;
				dTime += secondsPerBeat;
			}
			fullList.Add(intList);

			return JsonConvert.SerializeObject(fullList);
		}

		private static string CreateDummyCIR()
		{
			return "[\n" + 
				"\t{ \"time\":0.0, \"command\":\"set\", \"position\":[-0.32, 0.02], \"angle\":0.0, \"size\":0.07},\n" +
				"]";
		}

		/// <summary>
		/// Copies one embedded resource into the D1, D2 and D3 CRV files for the song. The first
		/// target file is opened outside the try, so an error there reaches the caller. Errors
		/// raised while copying are caught and ignored, and CreateDummies carries on.
		/// </summary>
		private static void CreateDummyCRV(string songid)
		{
			FileStream nSource = new FileStream(TEMP_PATH + "M" + songid + "_D1_CRV.txt", FileMode.Create, FileAccess.ReadWrite);
			try
			{
				Assembly assembly = Assembly.GetExecutingAssembly();
				Stream pSource = assembly.GetManifestResourceStream("IAVT_Info_Creator.M000_D1_CRV.txt");
				pSource.CopyTo(nSource);
				nSource.Close();

				nSource = new FileStream(TEMP_PATH + "M" + songid + "_D2_CRV.txt", FileMode.Create, FileAccess.ReadWrite);
				assembly.GetManifestResourceStream("IAVT_Info_Creator.M000_D1_CRV.txt").CopyTo(nSource);
				nSource.Close();

				nSource = new FileStream(TEMP_PATH + "M" + songid + "_D3_CRV.txt", FileMode.Create, FileAccess.ReadWrite);
				assembly.GetManifestResourceStream("IAVT_Info_Creator.M000_D1_CRV.txt").CopyTo(nSource);
				nSource.Close();

				pSource.Close();
			}
			catch
			{

			}
		}

		/// <summary>
		/// endVal is the whole seconds of the length minus one, and the literal fractions are
		/// appended to it as text. For example, a length of 10.3 gives 9, so hidePath falls at
		/// 9.496 and del at 9.812.
		/// </summary>
		private static string CreateDummyTRD(double lenVal)
		{
			int endVal = Convert.ToInt32(Math.Floor(lenVal)) - 1;

			return "{\n" +
				"\t\"header\":{\n" +
				"\t\t\"midiTrack\":[0,1],\n" +
				"\t},\n\t\n" +
				"\t\"track\":[\n" +
				"\t\t{\"time\":0.0, \"command\":\"fixOn\" },\n" +
				"\t\t{\"time\":0.0, \"command\":\"pathTime\", \"param1\":6.5},\n" +
				"\t\t{\"time\":0.0, \"track\":1, \"command\":\"add\", \"curve\":0, \"angle\":90.0},\n" +
				"\t\t{\"time\":" + endVal + ".496, \"track\":1, \"command\":\"hidePath\", \"param1\":0.315},\n" +
				"\t\t{\"time\":" + endVal + ".812, \"track\":1, \"command\":\"del\"},\n" +
				"\t]\n" + 
				"}";
		}

		/// <summary>
		/// The sequence's file attribute is IA_PV_M plus the song id, the same stem CreateDummies
		/// uses for the .event file name.
		/// </summary>
		private static string CreateDummyPV(string songid)
		{
			return "<?xml version=\"1.0\" encoding=\"shift_jis\"?>\n" +
				"<event version=\"1\" id=\"0\" map=\"\" message=\"\" offsetPos=\"0.00,0.00,0.00\" offsetRot=\"0.00,0.00,0.00\">\n" +
				"\t<cut name=\"Cut1\" enable=\"true\" timeStart=\"0.00\" timeEnd=\"9999.00\" timeIn=\"0.00\" timeOut=\"0.00\">\n" +
				"\t\t<sequence name=\"Movie\" enable=\"true\" id=\"\" file=\"IA_PV_M" + songid + "\" folded=\"false\" />\n" +
				"\t</cut>\n" + 
				"</event>";
		}

		/// <summary>
		/// bpmVal must parse as an integer and lenVal as a number, or Convert throws before any
		/// file is written. The three difficulty files of each kind get identical content, all
		/// written as Shift-JIS into TEMP_PATH.
		/// </summary>
		public static void CreateDummies(string bpmVal, string lenVal, string songid)
		{
			File.WriteAllText(TEMP_PATH + "M" + songid + "_D1_MID.txt", CreateDummyMID(Convert.ToInt32(bpmVal), Convert.ToDouble(lenVal)), Encoding.GetEncoding("shift-jis"));
			File.WriteAllText(TEMP_PATH + "M" + songid + "_D2_MID.txt", CreateDummyMID(Convert.ToInt32(bpmVal), Convert.ToDouble(lenVal)), Encoding.GetEncoding("shift-jis"));
			File.WriteAllText(TEMP_PATH + "M" + songid + "_D3_MID.txt", CreateDummyMID(Convert.ToInt32(bpmVal), Convert.ToDouble(lenVal)), Encoding.GetEncoding("shift-jis"));
			CreateDummyCRV(songid);
			File.WriteAllText(TEMP_PATH + "M" + songid + "_D1_CIR.txt", CreateDummyCIR(), Encoding.GetEncoding("shift-jis"));
			File.WriteAllText(TEMP_PATH + "M" + songid + "_D2_CIR.txt", CreateDummyCIR(), Encoding.GetEncoding("shift-jis"));
			File.WriteAllText(TEMP_PATH + "M" + songid + "_D3_CIR.txt", CreateDummyCIR(), Encoding.GetEncoding("shift-jis"));
			File.WriteAllText(TEMP_PATH + "M" + songid + "_D1_TRD.txt", CreateDummyTRD(Convert.ToDouble(lenVal)), Encoding.GetEncoding("shift-jis"));
			File.WriteAllText(TEMP_PATH + "M" + songid + "_D2_TRD.txt", CreateDummyTRD(Convert.ToDouble(lenVal)), Encoding.GetEncoding("shift-jis"));
			File.WriteAllText(TEMP_PATH + "M" + songid + "_D3_TRD.txt", CreateDummyTRD(Convert.ToDouble(lenVal)), Encoding.GetEncoding("shift-jis"));
			File.WriteAllText(TEMP_PATH + "IA_PV_M" + songid + ".event", CreateDummyPV(songid), Encoding.GetEncoding("shift-jis"));
		}

		public static string ModifySongParam(string folder,
			string artist, string name, 
			string bpm, TimeSpan totalTime)
		{
			// The text file is copied into TEMP_PATH only once. Later calls reuse that temp copy,
			// so entries from earlier calls stay in it, while the CSV files are read fresh from
			// folder each time.
			if (!File.Exists(TEMP_PATH + "d2a_text_jp.u16"))
			{
				File.Copy(folder + "d2a_text_jp.u16", TEMP_PATH + "d2a_text_jp.u16");
			}
			string tempD2a = TEMP_PATH + "d2a_text_jp.u16";

			//Make a nicovideo family list

			FileHelperEngine<IAVT_SONG_PARAM> engine = new FileHelperEngine<IAVT_SONG_PARAM>();
			engine.Encoding = Encoding.GetEncoding("shift-jis");
			List<IAVT_SONG_PARAM> mainSongs = new List<IAVT_SONG_PARAM>(engine.ReadFile(folder + "song_list_param.csv"));
			FileHelperEngine<IAVT_SONG_PARAM> nicoengine = new FileHelperEngine<IAVT_SONG_PARAM>();
			nicoengine.Encoding = Encoding.GetEncoding("shift-jis");
			List<IAVT_SONG_PARAM> nicoSongs = new List<IAVT_SONG_PARAM>(nicoengine.ReadFile(folder + "song_list_param_nico.csv"));

			// songid is one above the largest ID below 998, so IDs of 998 and up are not counted:
			// IDs 1 to 45 plus 998 give 46. songscore is one above the largest hard score ID, and
			// the new row takes it and the next two, so a maximum of 299 gives 300, 301 and 302.
			int songid = mainSongs.Where(item => item.ID < 998).Max(item => item.ID) + 1, songscore = mainSongs.Max(item => Convert.ToInt32(item.Score_ID_Hard)) + 1;
			// With songid 46, the title, artist and credits text IDs are 9460000, 9460100 and
			// 9460200, the same keys written into the U16 text below.
			IAVT_SONG_PARAM modSong = new IAVT_SONG_PARAM()
			{
				ID = songid,
				Title_dev = name,
				Sort_text = name,
				Sort_p_text = artist,
				Title_text_ID = "9"+ songid +"0000",
				Artist_text_ID = "9"+ songid +"0100",
				Credits_text_ID = "9"+ songid +"0200"
			};
			// Minutes and Seconds are unpadded components, so 3 minutes 5 seconds becomes "3:5".
			modSong.Time = totalTime.Minutes + ":" + totalTime.Seconds;
			modSong.Chart_offset = "0";
			modSong.bpm = bpm;
			modSong.Unlock_level = "1";
			modSong.DLC_group = "0";
			modSong.Recommended_costume_ID = "";
			modSong.Recommended_button_sound_ID = "0";
			modSong.Easy_stars = "1";
			modSong.Normal_stars = "3";
			modSong.Hard_stars = "7";
			modSong.Easy_file = "M" + songid + "_D1";
			modSong.Normal_file = "M" + songid + "_D2";
			modSong.Hard_file = "M" + songid + "_D3";
			modSong.PVRTEType = "PV";
			modSong.Chart_speed_multiplier_EASY = "0.5";
			modSong.Chart_speed_multiplier_NORMAL = "0.6";
			modSong.Chart_speed_multiplier_HARD = "0.7";
			modSong.Score_ID_Easy = songscore.ToString();
			modSong.Score_ID_Normal = (songscore+1).ToString();
			modSong.Score_ID_Hard = (songscore+2).ToString();
			modSong.Staff_roll_flag = "0";

			// The same object goes into both lists, not a copy. The main list must be written before
			// Unlock_level becomes "999", or the main file would get that value too.
			mainSongs.Add(modSong);
			engine.WriteFile(TEMP_PATH + "song_list_param.csv",mainSongs);
			modSong.Unlock_level = "999";
			nicoSongs.Add(modSong);
			nicoengine.WriteFile(TEMP_PATH + "song_list_param_nico.csv", nicoSongs);

			//Write the U16 Text
			FileStream pSource = new FileStream(tempD2a, FileMode.Open, FileAccess.ReadWrite);
			byte[] pContent;
			// Disposing the reader also closes pSource, which is why the file is opened again
			// before writing.
			using (BinaryReader pReader = new BinaryReader(pSource))
			{
				pContent = pReader.ReadBytes(Convert.ToInt32(pSource.Length));
			}
			pSource = new FileStream(tempD2a, FileMode.Open, FileAccess.ReadWrite);

			// Each entry is encoded as UTF-16 little-endian and inserted 66 bytes before the
			// current end. Every insertion uses the updated count, so the three entries end up in
			// order (title, artist, credits), all ahead of the same final 66 bytes.
			List<byte> textHook = new List<byte>(Encoding.Unicode.GetBytes("\r\n9" + songid + "0000\t" + name + "\tM" + songid + "・曲名\t\t"));
			List<byte> tempContent = new List<byte>(pContent);
			tempContent.InsertRange(tempContent.Count - 66, textHook);
			textHook = new List<byte>(Encoding.Unicode.GetBytes("\r\n9" + songid + "0100\t" + artist + "\tM" + songid + "・アーティスト名\t\t"));
			tempContent.InsertRange(tempContent.Count - 66, textHook);
			textHook = new List<byte>(Encoding.Unicode.GetBytes("\r\n9" + songid + "0200\t" + artist + "\tM" + songid + "・クレジット\t\t"));
			tempContent.InsertRange(tempContent.Count - 66, textHook);
			pContent = tempContent.ToArray();

			// The new content is longer than the old, so overwriting from the start replaces the
			// whole file without leaving old bytes at its end.
			pSource.Seek(0, SeekOrigin.Begin);
			pSource.Write(pContent, 0, pContent.Length);
			pSource.Close();

			return songid.ToString();
		}

		public static void GetFilesFromVita(string IP, string path)
		{
			// This runs before the downloads so that the MustChangeWorkingDirectoryToPath flag is
			// already set when the requests are created.
			SetMethodRequiresCWD();
			DownloadfromFTP(IP + ":1337", "resource/common/boot/song_list_param.csv", path);
			DownloadfromFTP(IP + ":1337", "resource/common/boot/song_list_param_nico.csv", path);
			DownloadfromFTP(IP + ":1337", "resource/common/d2anime/d2a_text_jp.u16", path);
		}

		public static void UploadtoVita()
		{
		}

		/// <summary>
		/// IP here already carries the port. Each file is saved in path under the part of its
		/// remote name after the last slash, replacing any existing local file. A WebException from
		/// the request reaches the caller.
		/// </summary>
		private static void DownloadfromFTP(string IP, string file, string path)
		{
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + IP + "/ux0:/app/PCSG00355/" + file);
			request.Method = WebRequestMethods.Ftp.DownloadFile;
			request.Credentials = new NetworkCredential("anonymous", "iavt@vita");

			try
			{
				// Closing the response closes its stream and the connection with it.
				using (WebResponse response = request.GetResponse())
				{
					Stream pSource = response.GetResponseStream();
					File.Delete(path + "\\" + file.Substring(file.LastIndexOf('/') + 1));
					using (FileStream nSource = File.Create(path + "\\" + file.Substring(file.LastIndexOf('/') + 1)))
					{
						pSource.CopyTo(nSource);
					}
				}
			}
			catch (WebException)
			{
				throw;
			}
		}

		private static void SetMethodRequiresCWD()
		{
			// Reads private members of FtpWebRequest by reflection: the type of its m_MethodInfo
			// field, that type's static KnownMethodInfo array, and the instance field Flags.
			// Because the array is static, the change applies to every FtpWebRequest made later in
			// the process. Repeated calls leave the flags unchanged, since the bit is ORed in.
			Type ftp = typeof(FtpWebRequest).GetField("m_MethodInfo", BindingFlags.Instance | BindingFlags.NonPublic).FieldType;
			Array knownMethods = (Array)ftp.GetField("KnownMethodInfo", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			FieldInfo flags = ftp.GetField("Flags", BindingFlags.Instance | BindingFlags.NonPublic);
			int MustChangeWorkingDirectoryToPath = 0x100;

			foreach (var knownMethod in knownMethods)
			{
				int val = (int)flags.GetValue(knownMethod);
				val = val | MustChangeWorkingDirectoryToPath;
				flags.SetValue(knownMethod, val);
			}
		}
	}
}
