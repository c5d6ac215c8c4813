/*
 * Checks the Archiver's configuration model without running the service. Whole configurations go
 * through SaveConfiguration and LoadConfiguration. Repeater and Schedule work out next run dates
 * from offsets to DateTime.Now. Folder turns a variable and a format into a folder name, and
 * PostProcessor builds a quoted argument string from placeholders. Each test builds its own
 * objects, so no test depends on another's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Marshal.Archiver.Database.Config;
using Xunit;
using ArchiverEngine = Marshal.Archiver.Database.Engine;

namespace Marshal.Tests
{
	/// <summary>
	/// The Archiver's configuration (004): persistence, schedule dates, folder names and
	/// post-processor arguments.
	/// </summary>
	public class ArchiverDatabaseTests
	{
		/// <summary>
		/// Saves to a new temporary file and loads it back, so a test sees the configuration only
		/// as it comes out of the file. The finally deletes the file even when saving or loading
		/// throws.
		/// </summary>
		private static Configuration SaveAndLoad(Configuration config)
		{
			string path = Path.GetTempFileName();
			try
			{
				ArchiverEngine.SaveConfiguration(path, config);
				return ArchiverEngine.LoadConfiguration(path);
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void Configuration_SurvivesSaveAndLoad()
		{
			Step step = new Step();
			step.MarshalStructure = "Orders";
			step.ExportRootDirectory = "/tmp/exports";
			step.ExportFilter = "Year=2024";
			step.Folder = new Folder(eVariable.StepDateTime, "Run {0:yyyyMMdd}");
			step.AddCustomHeader("Region", "North");
			step.AddCustomHeader("Owner", "Ops");
			step.PreProcessor = "prepare.exe";
			step.PostProcessor = new PostProcessor("post.exe", new List<string> { "<job name>", "my arg" });
			step.ExecuteImportStatements = true;
			step.CreateZipArchive = true;
			// The six numbers after the start date become the repeater's years, months, weeks,
			// days, hours and minutes, in that order, as the loaded repeater is read back further
			// down.
			Schedule schedule = new Schedule(new DateTime(2030, 1, 2, 3, 4, 5), 0, 1, 2, 3, 4, 5);
			schedule.AddJobParameter("Customer", "42");
			schedule.AddJobParameter("Mode", "full");
			Job job = new Job { Name = "Nightly", Description = "Nightly export", Enabled = true, OnDemand = true, LogLevel = eJobLogLevel.ErrorsOnly };
			job.Steps.Add(step);
			job.Schedules.Add(schedule);
			Configuration config = new Configuration("RemoteRepository");
			config.Jobs.Add(job);

			Configuration loaded = SaveAndLoad(config);

			Assert.False(loaded.IsDirty());
			Assert.Equal("RemoteRepository", loaded.RepositoryLocation);
			Job j = Assert.Single(loaded.Jobs);
			Assert.Equal(new object[] { "Nightly", "Nightly export", true, true, eJobLogLevel.ErrorsOnly },
				new object[] { j.Name, j.Description, j.Enabled, j.OnDemand, j.LogLevel });
			Step s = Assert.Single(j.Steps);
			Assert.Equal(new object[] { "Orders", "/tmp/exports", "Year=2024", "prepare.exe", true, true },
				new object[] { s.MarshalStructure, s.ExportRootDirectory, s.ExportFilter, s.PreProcessor, s.ExecuteImportStatements, s.CreateZipArchive });
			Assert.Equal(eVariable.StepDateTime, s.Folder.Variable);
			Assert.Equal("Run {0:yyyyMMdd}", s.Folder.Format);
			Assert.Equal(step.CustomHeaders, s.CustomHeaders);
			Assert.Equal("post.exe", s.PostProcessor.Executable);
			Assert.Equal(new[] { "<job name>", "my arg" }, s.PostProcessor.Arguments);
			Step copy = new Step();
			copy.Copy(s);
			Assert.True(copy.CreateZipArchive);
			Schedule sc = Assert.Single(j.Schedules);
			Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), sc.StartDate);
			Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 },
				new[] { sc.Repeater.Years, sc.Repeater.Months, sc.Repeater.Weeks, sc.Repeater.Days, sc.Repeater.Hours, sc.Repeater.Minutes });
			Assert.Equal(schedule.JobParameters, sc.JobParameters);
		}

		[Fact]
		public void LoadConfiguration_RejectsFileWithoutConfiguration()
		{
			string path = Path.GetTempFileName();
			try
			{
				// The XML is well formed but its root is not a configuration. Loading must throw a
				// plain Exception, since Assert.Throws rejects subclasses, and its message must
				// name the file.
				File.WriteAllText(path, "<?xml version=\"1.0\"?><Settings />");
				Exception e = Assert.Throws<Exception>(() => ArchiverEngine.LoadConfiguration(path));
				Assert.Contains(path, e.Message);
			}
			finally
			{
				File.Delete(path);
			}
		}

		/// <summary>
		/// Start and expected next date are in minutes from now; null means no next date.
		/// </summary>
		[Theory]
		[InlineData(10, 0, 0, 0, 0, 10)]              // start still ahead: returned as is, even with no interval
		[InlineData(-23102, 1, 1, 1, 1, 60)]          // passed: stepped by 7d+1d+1h+1m until after now
		[InlineData(-150, 0, 0, 0, 0, null)]          // passed, no interval
		[InlineData(-150, 0, 0, 1, -60, null)]        // the step does not move forward
		public void Repeater_NextDate(int startMinutes, int weeks, int days, int hours, int minutes, int? expectedMinutes)
		{
			// Now is read once, so the start and the expected date are offsets from the same
			// instant. In the second case the step is 7*1440 + 1440 + 60 + 1 = 11581 minutes:
			// -23102 + 11581 = -11521 is still past, and -11521 + 11581 = 60 is the first date
			// after now. In the last case one hour minus sixty minutes is a zero step.
			DateTime now = DateTime.Now;
			Repeater repeater = new Repeater(0, 0, weeks, days, hours, minutes);

			DateTime? next = repeater.NextDate(now.AddMinutes(startMinutes));

			Assert.Equal(expectedMinutes.HasValue ? now.AddMinutes(expectedMinutes.Value) : (DateTime?)null, next);
		}

		[Fact]
		public void Repeater_NextDate_AddsYearsAndMonths()
		{
			// Start lies one year, one month and five minutes back. One step of a year and a month
			// lands about five minutes before now, which is still past, so a second step is taken.
			DateTime start = DateTime.Now.AddYears(-1).AddMonths(-1).AddMinutes(-5);

			Assert.Equal(start.AddYears(1).AddMonths(1).AddYears(1).AddMonths(1), new Repeater(1, 1, 0, 0, 0, 0).NextDate(start));
			// From 29 Jan on, one month less 30 days stands still after clamping to 28 Feb.
			Assert.Null(new Repeater(0, 1, 0, -30, 0, 0).NextDate(new DateTime(2025, 1, 1)));
		}

		[Fact]
		public void Schedule_NextDate_MovesStartOnlyWhenAsked()
		{
			// Hourly repeat from 90 minutes ago: -90 + 60 = -30 is still past, and -30 + 60 = +30
			// is the next date, that is, start plus two hours.
			DateTime start = DateTime.Now.AddMinutes(-90);
			Schedule schedule = new Schedule(start, 0, 0, 0, 0, 1, 0);
			// Dirty is cleared first, so the checks below show that only NextDate(true) sets it.
			schedule.Dirty = false;

			// With false the next date is only computed, and StartDate and Dirty are left alone.
			// With true the date is stored as the new StartDate and the schedule is marked dirty.
			Assert.Equal(start.AddHours(2), schedule.NextDate(false));
			Assert.Equal(start, schedule.StartDate);
			Assert.False(schedule.Dirty);

			Assert.Equal(start.AddHours(2), schedule.NextDate(true));
			Assert.Equal(start.AddHours(2), schedule.StartDate);
			Assert.True(schedule.Dirty);
		}

		[Fact]
		public void Schedule_WithoutRepeater_HasNoNextDate()
		{
			DateTime start = DateTime.Now.AddMinutes(10);
			// The repeater is removed after construction. Without it there is no next date and no
			// interval even though the start is still ahead, and StartDate stays as it was.
			Schedule schedule = new Schedule(start) { Repeater = null };

			Assert.Null(schedule.NextDate(true));
			Assert.Null(schedule.NextDateInterval());
			Assert.Equal(start, schedule.StartDate);
			Assert.StartsWith("This Schedule will not execute.", schedule.ToString());
		}

		[Theory]
		[InlineData(eVariable.JobDateTime, "{0:yyyy-MM-dd HH;mm;ss}", "2024-03-05 14;07;09")]
		[InlineData(eVariable.StepDateTime, "{0:yyyy-MM-dd HH;mm;ss}", "2024-03-05 15;08;10")]
		[InlineData(eVariable.JobName, "Export {0}", "Export NightlyJob")]
		[InlineData(eVariable.StepName, "{0}", "Step1")]
		[InlineData(eVariable.None, " Fixed? ", "Fixed")]
		[InlineData(eVariable.None, "", "")]
		public void Folder_GetName(eVariable variable, string format, string expected)
		{
			// The variable picks what goes into the format: the first date, the second date, the
			// job name, the step name, or nothing for None. The slash, colon and question mark are
			// dropped and the result is trimmed, so the date formats separate time parts with
			// semicolons.
			Folder folder = new Folder(variable, format);

			Assert.Equal(expected, folder.GetName(new DateTime(2024, 3, 5, 14, 7, 9), new DateTime(2024, 3, 5, 15, 8, 10), "Nightly/Job", "Step:1"));
		}

		[Fact]
		public void Folder_GetName_Guid_IsNewEachCall()
		{
			// With Guid a new value is made on each call, so two names from the same Folder
			// differ.
			Folder folder = new Folder(eVariable.Guid, "{0}");

			string first = folder.GetName(DateTime.Now, DateTime.Now, "job", "step");

			Assert.True(Guid.TryParse(first, out _));
			Assert.NotEqual(first, folder.GetName(DateTime.Now, DateTime.Now, "job", "step"));
		}

		[Fact]
		public void PostProcessor_ArgumentString_StandardArguments()
		{
			PostProcessor postProcessor = new PostProcessor("post.exe");

			// The five standard placeholders are added in a fixed order. ArgumentString wraps each
			// argument in double quotes and joins them with single spaces.
			postProcessor.AddStandardArguments();

			Assert.Equal("\"<export root file>\" \"<export directory>\" \"<job name>\" \"<marshal model>\" \"<step name>\"", postProcessor.ArgumentString());
		}

		[Fact]
		public void PostProcessor_AddStandardArguments_KeepsOwnAndSwapsOldPlaceholder()
		{
			PostProcessor postProcessor = new PostProcessor("post.exe", new List<string> { "<marshal structure>", "my arg" });

			// The older "<marshal structure>" is rewritten to "<marshal model>" and keeps its
			// place before the own argument, while the other four standard placeholders are put in
			// front. The second call finds all five present and adds nothing.
			postProcessor.AddStandardArguments();
			postProcessor.AddStandardArguments();

			Assert.Equal("\"<export root file>\" \"<export directory>\" \"<job name>\" \"<step name>\" \"<marshal model>\" \"my arg\"", postProcessor.ArgumentString());
		}
	}
}
