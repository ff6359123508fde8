/*
 * Requests a stage overview image over the plugin's SEMPANDA message stream and exposes its
 * arrival as a task. Execute registers for cancellation, subscribes to the plugin's
 * OnStageOverview event, then publishes an AcquireOverview message. The first image received
 * unsubscribes the handler and completes the task, while cancellation unsubscribes and cancels it.
 */
using Aspex.Message;
using FEI.Common.CrashHandling;
using Microsoft.Extensions.Logging;
using System;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using RAFA.Properties;

namespace RAFA
{
	public class RafaStageOverviewRequest
	{
		private readonly TaskCompletionSource<_MSAImage> _taskCompletionSource;

		private readonly RAFAPlugin _plugin;

		private CancellationToken _cancelToken;

		public RafaStageOverviewRequest(RAFAPlugin plugin, CancellationToken? cancelToken = null)
		{
			_plugin = plugin;
			_cancelToken = cancelToken ?? CancellationToken.None;
			_taskCompletionSource = new TaskCompletionSource<_MSAImage>();
		}

		public Task<_MSAImage> Execute()
		{
			// A token that is already cancelled runs Cancelled at once on registration, so the
			// following cancel is a harmless repeat.
			_cancelToken.Register(Cancelled);

			if (_cancelToken.IsCancellationRequested)
			{
				_taskCompletionSource.TrySetCanceled();

				return _taskCompletionSource.Task;
			}

			_plugin.OutputRecord.LogMessage("StageOverviewRequest", "Task requesting stage overview image");

			// Subscribing before publishing keeps a fast reply from arriving unobserved.
			_plugin.OnStageOverview += PluginOnStageOverview;

			var sEMMessage = SEMMessage.getDefaultMessage(SEMMessage.SEMMessages.AcquireOverview_009, 0U, 0U);

			_plugin.PlugInMessageStream.PublishMessage(SubscriptionType.SEMPANDA, sEMMessage);

			return _taskCompletionSource.Task;
		}

		private void PluginOnStageOverview(_MSAImage image)
		{
			try
			{
				// Images arriving after cancellation are dropped, leaving the task cancelled.
				if (!_cancelToken.IsCancellationRequested)
				{
					ImageReceived(image);
				}
			}
			catch (System.Exception e)
			{
				_plugin.PublishString(LogLevel.Error, Resources.ResourceManager.GetLocalizatedString("RafaPlugin_RAFAProblemReceivingStageOverviewImage"));
				UnhandledExceptionFactory.SaveToFile(e);
			}
		}

		private void Cancelled()
		{
			_plugin.OnStageOverview -= PluginOnStageOverview;

			_taskCompletionSource.TrySetCanceled();
		}

		private void ImageReceived(_MSAImage image)
		{
			_plugin.OnStageOverview -= PluginOnStageOverview;

			_plugin.OutputRecord.LogMessage("StageOverviewRequest", "Task receiving stage overview image");

			// Whichever of result or cancellation comes second is ignored.
			_taskCompletionSource.TrySetResult(image);
		}
	}
}
