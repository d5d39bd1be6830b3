/*
 * Adds a settings panel entry that shows a description page with a Factory Reset button. The
 * button asks for confirmation in a warning, and only the confirm action runs PerformFactoryReset.
 * That method shows a progress overlay and, on a worker thread, turns off heartbeat timeouts. It
 * then resets the device, waits for a PreOperational heartbeat, refreshes the settings and saves
 * them. Any exception is logged and reported, and timeouts are always turned back on. Once the
 * work ends, the overlay is hidden and the device is disabled if it is not Operational.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Mvvm.Overlay;
using Mvvm.Overlay.Notification;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Alta.Views;
using ELBELIA.Alta.Views.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using JS.Common.Logging;
using Resource = ELBELIA.Alta.Properties.Resource;

namespace StrawWeightPlugin
{
	public class FactoryResetPanelItem : SettingPanelItem
	{
		public VCGDevice H2 { get; }
		
		private ICommand _factoryResetCommand;

		public FactoryResetPanelItem(VCGDevice h2, IViewFactory viewFactory, ILogger logger)
			: base(viewFactory, logger)
		{
			H2 = h2;
		}

		/// <summary>
		/// The entry is shown only while the device is enabled.
		/// </summary>
		public override bool IsVisible => H2.IsEnabled;

		public override string DisplayName => Resource.FactoryReset;


		public override bool HasChildren => false;


		/// <summary>
		/// Returns null, which matches HasChildren being false.
		/// </summary>
		protected override IList<ISettingPanelItem> GetChildren() { return null; }

		protected override object OnCreateView() {
			var contentControl         = ViewFactory.GetView<SettingDescriptionView>();
			var settingDescriptionView = contentControl as SettingDescriptionView;
			// If the factory does not return a SettingDescriptionView, no description or button is
			// set and only the DataContext is assigned.
			if ( settingDescriptionView != null ) {
				settingDescriptionView.Description = Resource.FactoryResetDescription;
				settingDescriptionView.Title       = DisplayName;
				settingDescriptionView.Content     = new Button {Command = FactoryResetCommand, Content = DisplayName};
			}

			contentControl.DataContext = this;
			return contentControl;
		}


		public ICommand FactoryResetCommand {
			// Created on first use and then reused, so the button and any later reader share one
			// command.
			get { return _factoryResetCommand ?? (_factoryResetCommand = new RelayCommand(ShowFactoryResetMessage)); }
		}

		private void ShowFactoryResetMessage()
		{
			// Cancel is a no-op action, so declining leaves the device untouched.
			UserNotification.SendWarning(Resource.InitiateFactoryResetMessage, DisplayName,
										 UserNotificationAction.ForAction(PerformFactoryReset, Resource.FactoryReset),
										 UserNotificationAction.NoOp(Resource.Cancel_Button_Text));
		}

		private async void PerformFactoryReset()
		{
			var msg = ProgressOverlayMessage.Show(Resource.ResettingToFactoryDefaultsMessage, true);
			await Task.Run(() =>
						   {
							   // Set before the try block, and the finally block resets it, so a
							   // failed reset still restores heartbeat timeouts.
							   H2.VcgCommands.Heartbeat.SuppressHeartbeatTimeout = true;
							   try
							   {
								   // Waits up to 5000 ms for the reset. A reported exception skips
								   // the refresh and save and is shown below.
								   var result = H2.ResetSettings(null).Wait(true, 5000);
								   if(result.Exception != null)
								   {
									   throw new DeviceCommandException(result.Exception.Message, result.Exception);
								   }
								   // Waits up to 2500 ms for a PreOperational heartbeat before
								   // refreshing; the result of the wait is not checked.
								   H2.VcgCommands.Heartbeat.AwaitNext(NodeState.PreOperational, 2500);
								   Logger.Debug("Refreshing settings after factory reset");
								   H2.RefreshSettings();
								   Logger.Debug("Storing settings after factory reset");
								   H2.SaveSettings();
							   }
							   catch(Exception e)
							   {
								   Logger.Error(e.Message, e);
								   UserNotification.SendError(e.Message, Resource.FactoryResetPanelItem_PerformFactoryReset_Factory_Reset_Failed);
							   }
							   finally
							   {
								   H2.VcgCommands.Heartbeat.SuppressHeartbeatTimeout = false;
							   }

							   // Sits outside the try block, so this line is logged after a failed
							   // reset too.
							   Logger.Info("Completed factory reset");
						   });

			msg.RequestHide(OverlayMessageResult.OK);
			// Runs after the worker finishes. A device left in any state other than Operational,
			// for example PreOperational after the reset, is disabled.
			if(H2.NodeState != NodeState.Operational)
			{
				H2.Disable(true);
			}
		}

	}
}
