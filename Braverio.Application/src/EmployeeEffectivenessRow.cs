/*
 * Read-only display model for one employee's line in the effectiveness report. Counts and nullable
 * metrics are stored as filled in from outside. Getter-only properties turn them into text, using
 * a "no data" placeholder whenever a metric has no value.
 */
namespace Braverio.Application
{
	public sealed class EmployeeEffectivenessRow
	{
		public string UserId { get; set; }
		public string FullName { get; set; }
		public string JobTitle { get; set; }
		public string Department { get; set; }
		public string Role { get; set; }
		public string CustomerDisplay { get; set; }
		public string ActiveCaseDisplay { get; set; }
		public int ActiveObjectCount { get; set; }
		public int OverdueCases { get; set; }
		public int ActiveCases { get; set; }
		public int CompletedCases { get; set; }
		public int? RevisionReturns { get; set; }
		public double? OnTimePercent { get; set; }
		public int DeadlineSampleSize { get; set; }
		public int CycleSampleSize { get; set; }
		public System.TimeSpan? AverageCycleTime { get; set; }
		public System.TimeSpan? MedianCycleTime { get; set; }

		/// <summary>
		/// A blank or whitespace-only department shows the placeholder; otherwise the stored text
		/// is shown unchanged.
		/// </summary>
		public string DepartmentDisplay { get { return string.IsNullOrWhiteSpace(Department) ? "Не указано" : Department; } }
		public string JobTitleDisplay { get { return string.IsNullOrWhiteSpace(JobTitle) ? "Не указана" : JobTitle; } }
		public string RevisionReturnsDisplay { get { return RevisionReturns.HasValue ? RevisionReturns.Value.ToString() : "нет данных"; } }
		public string OnTimeDisplay
		{
			// Math.Round with no mode rounds halves to even, so 62.5 shows as "62%". The deadline
			// sample count is appended after the percentage.
			get { return OnTimePercent.HasValue ? System.Math.Round(OnTimePercent.Value).ToString("0") + "% · " + DeadlineSampleSize + " заяв." : "нет данных"; }
		}
		/// <summary>
		/// Average and median both show the same cycle sample size, since one sample feeds both
		/// values.
		/// </summary>
		public string AverageCycleDisplay { get { return FormatDuration(AverageCycleTime, CycleSampleSize); } }
		public string MedianCycleDisplay { get { return FormatDuration(MedianCycleTime, CycleSampleSize); } }

		/// <summary>
		/// Hours are rounded first and then split into days and hours. For example, 50.4 h rounds
		/// to 50, giving "2 д 2 ч"; 47.6 h rounds to 48, giving "2 д" with no hours part.
		/// </summary>
		private static string FormatDuration(System.TimeSpan? value, int sampleSize)
		{
			if (!value.HasValue) return "нет данных";
			var duration = value.Value;
			// With a sample size of zero or less, no suffix is added.
			var sample = sampleSize > 0 ? " · " + sampleSize + " заяв." : "";
			// Anything under one hour, including zero or negative durations, is shown as "< 1 ч"
			// rather than "0 ч".
			if (duration.TotalHours < 1) return "< 1 ч" + sample;
			var roundedHours = (int)System.Math.Round(duration.TotalHours);
			var days = roundedHours / 24;
			var hours = roundedHours % 24;
			// Under a day, whole hours are printed. For example, 23.4 h gives "23 ч", while 23.6 h
			// rounds to 24 and gives "1 д".
			if (days == 0) return roundedHours + " ч" + sample;
			return (hours == 0 ? days + " д" : days + " д " + hours + " ч") + sample;
		}
	}
}
