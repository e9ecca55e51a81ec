/*
 * Edits one maintenance task of a model through a form with three optional due conditions: a due
 * date with a day repeat, a remaining-flight count with a repeat count, and a flight-time budget
 * with a repeat time. OnAppearing copies the task's fields into the controls. The toggle handlers
 * show or hide groups, and each ends in OnChanged, which decides whether Save and Complete are
 * enabled. Saving happens in OnDisappearing, so Save only pops the page. Cancel, Delete, Move and
 * Complete set cancelClicked first, so leaving does not write the form back. Move and Complete
 * append a maintenance entry to the stored flight log.
 */
namespace RCLiPoLog
{
	using System;
	using Xamarin.Forms;
	using System.Collections.Generic;

	public partial class TaskSetupPage : ContentPage
	{
		Model model;
		ModelTask task;
		/// <summary>
		/// When true, leaving without a saveable form removes the task from model.TaskList, as does
		/// Cancel.
		/// </summary>
		bool isNewTask;
		/// <summary>
		/// Set by every exit path except Save and plain back navigation; OnDisappearing reads it to
		/// skip saving and removal.
		/// </summary>
		bool cancelClicked;

		public TaskSetupPage(Model m, ModelTask t, bool newTask = false)
		{
			InitializeComponent();

			Title = Data.Translate("Tasks");

			model = m;
			task = t;
			isNewTask = newTask;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			taskName.Text = task.text;

			// A due date at or before 1900 means no date, because SaveForm writes 1900-01-01 when
			// the date is off, and that value reads back here as disabled.
			if(task.DueDate.Year > 1900)
			{
				date.Date = task.DueDate;
				dueDateEnabled.IsToggled = true;

				if(task.DateRepeatEveryDays > 0)
				{
					repeatAfter.Text = task.DateRepeatEveryDays.ToString();
				}
			}
			else
			{
                date.Date = DateTime.Now;
				dueDateEnabled.IsToggled = false;
			}

			// A negative count means no flight limit, because SaveForm stores -1 when the count is
			// off.
			if(task.RemainingFlights >= 0)
			{
				flightCountEnabled.IsToggled = true;
				flightsRemaining.Text = task.RemainingFlights.ToString();
				repeatCount.IsToggled = task.DueAfterRepeat;
				afterFlightCount.Text = task.DueAfterFlights.ToString();
			}
			else
			{
				flightCountEnabled.IsToggled = false;
				flightsRemaining.Text = string.Empty;
				repeatCount.IsToggled = false;
			}

			if(task.DueAfterTimeEnabled)
			{
				flightTimeEnabled.IsToggled = true;

				timeRemaining.Text = Util.TimeSpanToString(task.DueAfterTime);
				repeatTime.IsToggled = task.RepeatAfterTime > new TimeSpan(0);
				timeRemainingRepeat.Text = Util.TimeSpanToString(task.RepeatAfterTime);
			}
			else
			{
				flightTimeEnabled.IsToggled = false;

				// Time values are shown even when disabled, so switching the toggle on reveals the
				// stored values.
				timeRemaining.Text = Util.TimeSpanToString(task.DueAfterTime);
				repeatTime.IsToggled = false;
				timeRemainingRepeat.Text = Util.TimeSpanToString(task.RepeatAfterTime);
			}

            // Calling the handlers with a null sender makes group visibility match the toggles
            // just set, and OnChanged runs last so the buttons reflect the loaded values.
            OnDueDateEnabled(null, null);
            OnFlightCountEnabled(null, null);
            OnFlightTimeEnabled(null, null);
            OnChanged(null, null);
        }

		protected override void OnDisappearing()
		{
            base.OnDisappearing();

			// taskSave.IsEnabled holds the result of the last OnChanged check, so an invalid form
			// is not written back on back navigation.
			if(!cancelClicked && taskSave.IsEnabled)
			{
                // navigated back so save
                SaveForm();
			}
			else if (isNewTask && !cancelClicked)
			{
				// a new task that can't be saved was never added
				model.TaskList.Remove(task);
			}
		}

		/// <summary>
		/// Each block swallows parse errors, and a failed conversion leaves the fields already
		/// assigned. For example, with flightsRemaining "5" and afterFlightCount "x",
		/// RemainingFlights becomes 5 and DueAfterRepeat is set, but DueAfterFlights keeps its old
		/// value.
		/// </summary>
		protected void SaveForm()
		{
            task.text = taskName.Text;

            // setup due date type
            if (dueDateEnabled.IsToggled)
            {
                task.DueDate = date.Date;
                // Cleared before parsing, so an empty or unparsable repeat field yields no repeat.
                task.DateRepeatEveryDays = 0;

                try
                {
                    if (!String.IsNullOrEmpty(repeatAfter.Text))
                    {
                        task.DateRepeatEveryDays = Convert.ToInt32(repeatAfter.Text);
                    }
                }
                catch
                {
                }
            }
            else
            {
                task.DueDate = new DateTime(1900, 1, 1);
                task.DateRepeatEveryDays = 0;
            }

            // setup count type
            if (flightCountEnabled.IsToggled)
            {
                try
                {
                    task.RemainingFlights = Convert.ToInt32(flightsRemaining.Text);
                    task.DueAfterRepeat = repeatCount.IsToggled;
                    task.DueAfterFlights = Convert.ToInt32(afterFlightCount.Text);
                }
                catch
                {
                }
            }
            else
            {
                task.RemainingFlights = -1;
                task.DueAfterFlights = 28;
                task.DueAfterRepeat = false;
            }

            // setup time type
            if (flightTimeEnabled.IsToggled)
            {
                try
                {
                    task.DueAfterTime = Util.TimeSpanParse(timeRemaining.Text);
                    task.DueAfterTimeEnabled = true;

                    if (repeatTime.IsToggled)
                    {
                        task.RepeatAfterTime = Util.TimeSpanParse(timeRemainingRepeat.Text);
                    }
                    else
                    {
                        task.RepeatAfterTime = new TimeSpan(0);
                    }
                }
                catch
                {
                }
            }
            else
            {
                // Only the flag is cleared; DueAfterTime and RepeatAfterTime keep their values,
                // which OnAppearing shows again.
                task.DueAfterTimeEnabled = false;
            }
        }

		protected async void OnCancel(System.Object sender, System.EventArgs e)
		{
            cancelClicked = true;

            // navigate back
            if(isNewTask)
            {
                // this task was never saved so remove it from the list
                model.TaskList.Remove(task);
            }

            // The pop triggers OnDisappearing, which sees cancelClicked and neither saves nor
            // removes again.
            await Navigation.PopAsync();
		}

        /// <summary>
        /// Relies on OnDisappearing seeing cancelClicked false and taskSave enabled.
        /// </summary>
        protected async void OnSave(System.Object sender, System.EventArgs e)
        {
            // navigate back
            // OnDisappearing will take care of saving it
            await Navigation.PopAsync();
        }

        protected async void OnDelete(System.Object sender, System.EventArgs e)
        {
            cancelClicked = true;

            // remove if it exists
            model.TaskList.Remove(task);

            // navigate back
            await Navigation.PopAsync();
        }

        protected async void OnMoveTask(System.Object sender, System.EventArgs e)
        {
            // create a log entry
            List<Flight> flightList = Data.GetFlights();

			// The entry is constructed with the current number of log entries.
			Flight additionalFlight = new Flight(flightList.Count);
            // Uses the picker's date without its time; OnAppearing sets the picker to now when the
            // task has no due date.
            additionalFlight.Date = date.Date.Date;
            additionalFlight.Reason = Flight.LogReason.Maintenance;
            additionalFlight.ModelName = model.Name;
            additionalFlight.Details = task.text;

            flightList.Add(additionalFlight);

            Data.SaveFlights(flightList);

            // Set so OnDisappearing does not save the form; the task is removed instead.
            cancelClicked = true;

            // remove it from the list
            model.TaskList.Remove(task);

            // navigate back
            await Navigation.PopAsync();
        }

        protected async void OnMoveComplete(System.Object sender, System.EventArgs e)
        {
            // SaveForm runs first, so the reset methods act on the edited values. cancelClicked
            // then stops OnDisappearing from saving the form again, which would overwrite the
            // reset.
            SaveForm();

            // create a log entry
            List<Flight> flightList = Data.GetFlights();

            Flight additionalFlight = new Flight(flightList.Count);
            additionalFlight.Date = DateTime.Today;
            additionalFlight.Reason = Flight.LogReason.Maintenance;
            additionalFlight.ModelName = model.Name;
            additionalFlight.Details = task.text;

            flightList.Add(additionalFlight);

            Data.SaveFlights(flightList);

            cancelClicked = true;

            // reset
            task.ResetDueDate();
            task.ResetFlightTime();
            task.ResetRemainingFlights();

            // navigate back
            await Navigation.PopAsync();
        }

        protected void OnChanged(System.Object sender, System.EventArgs e)
        {
            // Move is offered only when no due condition is on; otherwise Complete is offered,
            // which logs the task and resets it instead of removing it.
            var showComplete = flightCountEnabled.IsToggled || dueDateEnabled.IsToggled || flightTimeEnabled.IsToggled;
            taskMove.IsVisible = !showComplete;
            taskComplete.IsVisible = showComplete;

            // toggle buttons
            var enableSave = !String.IsNullOrEmpty(taskName.Text) 
                && (!dueDateEnabled.IsToggled || date.Date >= DateTime.Now.Date || date.Date == task.DueDate.Date)
                && (!flightCountEnabled.IsToggled || !String.IsNullOrWhiteSpace(flightsRemaining.Text))
                && (!flightCountEnabled.IsToggled || !repeatCount.IsToggled || !String.IsNullOrWhiteSpace(afterFlightCount.Text))
                && (!flightTimeEnabled.IsToggled || !String.IsNullOrEmpty(timeRemaining.Text))
                && (!flightTimeEnabled.IsToggled || !repeatTime.IsToggled || !String.IsNullOrEmpty(timeRemainingRepeat.Text));
            // The date rule accepts today or later, or the unchanged stored due date, so an
            // overdue task can still be saved without moving its date. For example, if the stored
            // due date is two days ago and the picker is unchanged, the form is valid; if the
            // picker is set to yesterday, it is invalid.
            taskSave.IsEnabled = enableSave;
            taskComplete.IsEnabled = enableSave;
        }

        protected void OnDueDateEnabled(System.Object sender, System.EventArgs e)
        {
            dueDateGroup.IsVisible = dueDateEnabled.IsToggled;
            OnChanged(sender, e);
        }

        protected void OnFlightCountEnabled(System.Object sender, System.EventArgs e)
        {
            afterFlightsGroup.IsVisible = flightCountEnabled.IsToggled;
            // Keeps afterFlightCount's visibility in step with repeatCount whenever the count
            // group is shown again.
            OnFlightCountRepeat(sender, e);
            OnChanged(sender, e);
        }

        protected void OnFlightCountRepeat(System.Object sender, System.EventArgs e)
        {
            afterFlightCount.IsVisible = repeatCount.IsToggled;
            OnChanged(sender, e);
        }

        protected void OnFlightTimeEnabled(System.Object sender, System.EventArgs e)
        {
            afterTimeGroup.IsVisible = flightTimeEnabled.IsToggled;
            // The repeat toggle is set again from the stored task, not from the form, so switching
            // flight time on or off drops an unsaved change to the repeat toggle.
            timeRemainingRepeat.IsVisible = repeatTime.IsToggled = task.RepeatAfterTime > new TimeSpan(0);
            OnChanged(sender, e);
        }

        protected void OnFlightTimeRepeat(System.Object sender, System.EventArgs e)
        {
            // Only the repeat field's visibility changes here; the value is read in SaveForm.
            timeRemainingRepeat.IsVisible = repeatTime.IsToggled;
            OnChanged(sender, e);
        }
    }
}
