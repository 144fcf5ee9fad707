using System;
using System.Threading;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared.Application.Policy;
using Xunit;
using PolicyDayOfWeek = Melretro.SQLsafe.Shared.Application.Policy.DayOfWeek;

namespace Melretro.SQLsafe.Tests.ManagementCommands
{
	/// <summary>The texts the console's schedule pages show for a policy schedule.</summary>
	public class ScheduleDescriptorTests
	{
		[Fact]
		public void DescriptorsNameEachScheduleValueAndUnknownForOthers()
		{
			string monthly = string.Format("{0}, the {1} {2}, every 2 {3}",
				SqlJobScheduleOccurrenceTypeDescriptor.Monthly,
				SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor.ToString(SqlJobScheduleMonthlyOccurrenceOrdinal.Second),
				SqlJobScheduleMonthlyOccurrenceOrdinalTypeDescriptor.WeekendDay,
				SqlJobScheduleDailyFrequencyTimeframeDescriptor.ToString(SqlJobScheduleDailyFrequencyTimeframe.Hours));
			Assert.Equal("Monthly, the second weekend day, every 2 hour(s)", monthly);
			Assert.Equal("Friday", DayOfWeekDescriptor.Friday.ToString());
			Assert.Equal("(not specified)", DayOfWeekDescriptor.ToString(PolicyDayOfWeek.None));
			Assert.Equal(PolicyDayOfWeek.Sunday, (PolicyDayOfWeek) DayOfWeekDescriptor.Sunday);

			Assert.Equal("Unknown", DayOfWeekDescriptor.ToString(PolicyDayOfWeek.Monday | PolicyDayOfWeek.Friday));
			Assert.Equal("unknown", SqlJobScheduleMonthlyOccurrenceOrdinalDescriptor.ToString((SqlJobScheduleMonthlyOccurrenceOrdinal) 99));
		}
	}

	/// <summary>Finding SQL Servers on the network, as the console's server lists ask for them.</summary>
	public class EnumerateSqlServerInstancesCommandTests
	{
		/// <summary>
		/// Mono's SqlDataSourceEnumerator does not browse the network (it throws
		/// NotImplementedException): the command reports Failed with that message, and the console
		/// keeps the servers it knows.
		/// </summary>
		[Fact]
		public void EnumerationInTheBackgroundEndsWithAFinalStateAndMessage()
		{
			EnumerateSqlServerInstancesCommand command = new EnumerateSqlServerInstancesCommand();
			StateRecorder recorder = new StateRecorder();
			ManualResetEvent ended = new ManualResetEvent(false);
			command.StateChanged += recorder.OnStateChanged;
			command.StateChanged += (s, e) =>
			{
				if (e.State.Category == CommandStateCategory.CompleteSuccess || e.State.Category == CommandStateCategory.CompleteError)
				{
					ended.Set();
				}
			};

			command.ExecuteAsync();

			Assert.True(ended.WaitOne(TimeSpan.FromSeconds(30)));
			Assert.Equal(new[] { CommandStateCategory.Executing, CommandStateCategory.CompleteError }, recorder.Categories);
			Assert.Contains("not implemented", command.State.Message);
			Assert.Empty(command.Instances);
		}
	}
}
