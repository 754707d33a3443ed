/*
 * Shows a fixed-size modal dialog that collects the settings for turning a fabrication pipe run
 * into native Revit pipe. The constructor fills three drop-down lists from the caller's source
 * models, pipe types and piping system types, selects the first entry of each, and adds a scope
 * list and two check boxes. When Select Run is clicked, OnCreate checks that all three lists have
 * a selection, packs the choices into a FabricationPipeTraceOptions and closes the dialog with an
 * OK result. The caller reads Options only after that OK result, because Options stays null on
 * Cancel or on a failed check.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using BrimeVo.Core;
using Form = System.Windows.Forms.Form;

namespace BrimeVo.UI
{
    public sealed class FabricationPipeTraceForm : Form
    {
        /// <summary>
        /// Null until OnCreate succeeds, so a caller that gets Cancel or closes the window has no
        /// options to read.
        /// </summary>
        public FabricationPipeTraceOptions Options { get; private set; }

        private readonly ComboBox _source = new ComboBox();
        private readonly ComboBox _pipeType = new ComboBox();
        private readonly ComboBox _systemType = new ComboBox();
        /// <summary>
        /// The order of the two items added to this list matters: OnCreate treats index 0 as
        /// tracing the whole connected run and any other index as converting only picked parts.
        /// </summary>
        private readonly ComboBox _scope = new ComboBox();
        private readonly CheckBox _fittings = new CheckBox();
        private readonly CheckBox _preview = new CheckBox();

        public FabricationPipeTraceForm(
            Document host,
            IList<FabricationPipeSource> sources,
            IList<PipeType> pipeTypes,
            IList<PipingSystemType> systemTypes)
        {
            // The theme is applied only after BuildLayout has added every control to the form.
            BuildLayout(sources, pipeTypes, systemTypes);
            BrimeVoTheme.Apply(this, "FabricationPipe32.png");
        }

        private void BuildLayout(
            IList<FabricationPipeSource> sources,
            IList<PipeType> pipeTypes,
            IList<PipingSystemType> systemTypes)
        {
            Text = "Fabrication to Native Pipe";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(585, 408);

            Controls.Add(LabelAt("Pick one fabrication pipework part and BrimeVo will trace its connected run, then rebuild the straight centerlines as ordinary Revit Pipe in this host model.", 16, 12, 552, 43, false));

            var sourceGroup = GroupAt("Fabrication source", 14, 64, 557, 99);
            Controls.Add(sourceGroup);
            sourceGroup.Controls.Add(LabelAt("Model", 15, 29, 75, 22, false));
            ConfigureList(_source, 98, 25, 438);
            foreach (FabricationPipeSource source in sources) _source.Items.Add(source);
            // Preselecting the first entry lets a user accept the defaults at once; an empty list
            // leaves no selection, and OnCreate then refuses to continue.
            if (_source.Items.Count > 0) _source.SelectedIndex = 0;
            sourceGroup.Controls.Add(_source);
            sourceGroup.Controls.Add(LabelAt("Selection", 15, 63, 75, 22, false));
            ConfigureList(_scope, 98, 59, 438);
            _scope.Items.Add("Pick one part and trace its entire connected run");
            _scope.Items.Add("Pick only the fabrication parts to convert");
            _scope.SelectedIndex = 0;
            sourceGroup.Controls.Add(_scope);

            var outputGroup = GroupAt("Native pipe output", 14, 173, 557, 115);
            Controls.Add(outputGroup);
            outputGroup.Controls.Add(LabelAt("Pipe type", 15, 29, 75, 22, false));
            ConfigureList(_pipeType, 98, 25, 438);
            foreach (PipeType pipeType in pipeTypes)
                _pipeType.Items.Add(new ElementChoice { Id = pipeType.Id, Name = pipeType.Name });
            if (_pipeType.Items.Count > 0) _pipeType.SelectedIndex = 0;
            outputGroup.Controls.Add(_pipeType);
            outputGroup.Controls.Add(LabelAt("System type", 15, 63, 75, 22, false));
            ConfigureList(_systemType, 98, 59, 438);
            foreach (PipingSystemType systemType in systemTypes)
                _systemType.Items.Add(new ElementChoice { Id = systemType.Id, Name = systemType.Name });
            if (_systemType.Items.Count > 0) _systemType.SelectedIndex = 0;
            outputGroup.Controls.Add(_systemType);

            _fittings.Text = "Attempt native elbows, tees, crosses, reducers, and unions";
            _fittings.Location = new System.Drawing.Point(23, 303);
            _fittings.Size = new System.Drawing.Size(530, 24);
            _fittings.Checked = true;
            Controls.Add(_fittings);

            _preview.Text = "Preview connected-run scope only — create nothing";
            _preview.Location = new System.Drawing.Point(23, 329);
            _preview.Size = new System.Drawing.Size(530, 24);
            Controls.Add(_preview);

            var note = LabelAt("Exact Evolve specialty components cannot be copied without their library. Native fittings use the selected Pipe Type's routing preferences; unavailable fittings are reported as gaps.", 18, 359, 365, 39, false);
            note.ForeColor = System.Drawing.SystemColors.GrayText;
            Controls.Add(note);

            // The button is also the AcceptButton, so pressing Enter runs OnCreate too.
            var create = new Button { Text = "Select Run", Location = new System.Drawing.Point(393, 367), Size = new System.Drawing.Size(84, 28) };
            create.Click += OnCreate;
            Controls.Add(create);
            AcceptButton = create;
            // With its DialogResult preset to Cancel, this button closes the dialog without
            // running OnCreate, so Options stays null.
            var cancel = new Button { Text = "Cancel", Location = new System.Drawing.Point(486, 367), Size = new System.Drawing.Size(84, 28), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        private void OnCreate(object sender, EventArgs args)
        {
            var source = _source.SelectedItem as FabricationPipeSource;
            var pipeType = _pipeType.SelectedItem as ElementChoice;
            var systemType = _systemType.SelectedItem as ElementChoice;
            // The as casts return null when a list has no selection, so this one check covers
            // empty source, pipe type and system type lists.
            if (source == null || pipeType == null || systemType == null)
            {
                MessageBox.Show(this, "Choose a source model, native pipe type, and system type.", "Fabrication to Native Pipe", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            Options = new FabricationPipeTraceOptions
            {
                Source = source,
                PipeTypeId = pipeType.Id,
                SystemTypeId = systemType.Id,
                TraceConnectedRun = _scope.SelectedIndex == 0,
                CreateFittings = _fittings.Checked,
                PreviewOnly = _preview.Checked
            };
            // Setting DialogResult on a form shown modally closes it, so no explicit Close call is
            // needed.
            DialogResult = DialogResult.OK;
        }

        private static void ConfigureList(ComboBox box, int x, int y, int width)
        {
            // DropDownList stops the user typing free text, so SelectedItem is always one of the
            // added items or null.
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.Location = new System.Drawing.Point(x, y);
            box.Size = new System.Drawing.Size(width, 24);
        }

        private static GroupBox GroupAt(string text, int x, int y, int width, int height)
        {
            return new GroupBox { Text = text, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(width, height) };
        }

        private static Label LabelAt(string text, int x, int y, int width, int height, bool strong)
        {
            var label = new Label { Text = text, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(width, height) };
            // Only a true strong flag gives a bold font; every call in this form passes false.
            if (strong) label.Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont, System.Drawing.FontStyle.Bold);
            return label;
        }

        /// <summary>
        /// ToString returns Name so the combo boxes show the element's name instead of the class
        /// name.
        /// </summary>
        private sealed class ElementChoice
        {
            public ElementId Id;
            public string Name;
            public override string ToString() { return Name; }
        }
    }
}
