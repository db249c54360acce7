/*
 * One page of a step-by-step model wizard, driven through IModelMasterPage. The host supplies the
 * shared ModelMasterData through Data, and it must be set before Loaded, because Reload reads it.
 * On the first Loaded the page shows the data's text form and invokes the data's Validate
 * callback. BeforeNext reads the parameters of each added procedure from the database schema and
 * attaches them to that procedure.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace pelterel.Valviza.Design {
	public partial class AddExistingProceduresFinishPage : UserControl, IModelMasterPage {
		bool _isloaded;
		IModelMasterPage _backPage;
		ModelMasterData _data;
		TextBlock _descriptionTextBlock;

		public AddExistingProceduresFinishPage() {
			try {
				this.InitializeComponent();
			} catch (Exception ex) {
				Helper.ShowError("AddExistingProceduresFinishPage.ctor", ex);
			}
		}

		void Reload() {
			try {
				_descriptionTextBlock.Text = _data.ToString();
				RaiseValidate();
			} catch (Exception ex) {
				Helper.ShowError("AddExistingProceduresFinishPage.Reload", ex);
			}
		}

		void RaiseValidate() {
			try {
				if (_data.Validate != null)
					_data.Validate();
			} catch (Exception ex) {
				Helper.ShowError("AddExistingProceduresFinishPage.RaiseValidate", ex);
			}
		}


		#region IModelMasterPage Members

		EventHandler IModelMasterPage.SkipPage { get; set; }

		IModelMasterPage IModelMasterPage.BackPage {
			get {
				return _backPage;
			}
			set {
				_backPage = value;
			}
		}

		ModelMasterData IModelMasterPage.Data {
			get {
				return _data;
			}
			set {
				_data = value;
			}
		}

		/// <summary>
		/// This page never blocks navigation.
		/// </summary>
		bool IModelMasterPage.IsValid { get { return true; } }

		/// <summary>
		/// Returns true even when reading parameters fails; the error is shown and earlier
		/// procedures keep the parameters already added.
		/// </summary>
		bool IModelMasterPage.BeforeNext() {
			bool result = true;
			try {
				// Built once from the model's design settings and reused for every procedure,
				// while the schema provider is looked up again for each one.
				string connectionString = BaseProviderSchema.GetDbSchemaScripts(_data.Model.Design.DbProvider).GetConnectionString(
					_data.Model.Design.Server, _data.Model.Design.Database, _data.Model.Design.IntegratedSecurity, _data.Model.Design.User, _data.Model.Design.Password);
				foreach (Procedure procedure in _data.AddedProcedures) {
					foreach (ProcedureParameter parameter in BaseProviderSchema.GetDbSchemaScripts(_data.Model.Design.DbProvider).GetLogicProcedureParameters(
						connectionString, procedure.DbObject)) {
						procedure.AddParameter(parameter);
					}
				}
			} catch (Exception ex) {
				Helper.ShowError("AddExistingProceduresFinishPage.BeforeNext", ex);
			}
			return result;
		}

		/// <summary>
		/// Going back needs no work on this page.
		/// </summary>
		void IModelMasterPage.BeforeBack() {
		}

		#endregion

		void this_Loaded(object sender, RoutedEventArgs e) {
			try {
				if (!_isloaded) {
					_descriptionTextBlock = (TextBlock)Helper.GetByUid(this, "descriptionTextBlock");
					Reload();
					// Set only after Reload, so a failed first attempt is retried on the next
					// Loaded.
					_isloaded = true;
				}
			} catch (Exception ex) {
				Helper.ShowError("AddExistingProceduresFinishPage.Loaded", ex);
			}
		}
	}
}
