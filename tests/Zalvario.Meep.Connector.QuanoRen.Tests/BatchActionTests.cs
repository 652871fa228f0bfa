/*
 * Checks PaymentProcessor.CanDoActionInStatus for every BatchAction in every FileStatus. It also
 * checks that a status outside the enum is refused with ArgumentOutOfRangeException.
 */
using System;
using System.Linq;
using Xunit;

namespace Zalvario.Meep.Connector.QuanoRen.Tests
{
	public class BatchActionTests
	{
		private readonly IPaymentProcessor _processor = new PaymentProcessor();

		/// <summary>
		/// The actions allowed in each status; "!" marks one that asks for a prompt.
		/// </summary>
		[Theory]
		[InlineData(FileStatus.Received, "Abandon Expire")]
		[InlineData(FileStatus.Processing, "Abandon! Release! Expire!")]
		[InlineData(FileStatus.SubmissionErrors, "Abandon Release Expire")]
		[InlineData(FileStatus.Successful, "Expire! Void")]
		[InlineData(FileStatus.RemoteError, "Abandon Expire")]
		[InlineData(FileStatus.Completed, "")]
		[InlineData(FileStatus.Voided, "")]
		[InlineData(FileStatus.NoResponse, "Release Expire")]
		public void EachStatusAllowsItsActions(FileStatus status, string expected)
		{
			// Enum.GetValues yields the actions in value order, so each expected string lists them
			// as Abandon, Release, Expire, Void. For Processing, the first three are allowed with
			// a prompt and Void is not, which gives "Abandon! Release! Expire!". A status that
			// allows nothing gives "".
			var allowed = Enum.GetValues(typeof(BatchAction)).Cast<BatchAction>()
				.Select(action => _processor.CanDoActionInStatus(action, status, out var withPrompt) ? action + (withPrompt ? "!" : "") : null)
				.Where(action => action != null);

			Assert.Equal(expected, string.Join(" ", allowed));
		}

		[Fact]
		public void StatusOutOfRangeThrows()
		{
			// 99 is no declared FileStatus, and the cast compiles without a check.
			Assert.Throws<ArgumentOutOfRangeException>(() => _processor.CanDoActionInStatus(BatchAction.Abandon, (FileStatus)99, out _));
		}
	}
}
