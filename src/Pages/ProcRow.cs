/*
 * Holds one process's data as a row for a WPF grid. Most values appear twice, once as a raw number
 * and once as display text, and several also carry a background brush. Every property setter goes
 * through Set, so bindings hear about a value only when it actually changes. Info, Key, RiskLevel
 * and Visible are plain fields, so changing them raises no notification. The tree layout comes
 * from Depth, Indent, Arrow and TreeOrder, and grouping comes from Group and GroupOrder.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PulseTM.Core;
using Drawing = System.Drawing;

namespace PulseTM.Pages
{
    /// <summary>Observable row - mutated in place so the DataGrid scroll position is preserved
    ///         and DataTemplate triggers (hover/selection) keep working.</summary>
    public sealed class ProcRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain field with no change notification, so bindings never see a swap of this object.
        /// </summary>
        public ProcInfo Info;

        /// <summary>
        /// Plain field, so assigning it raises no PropertyChanged.
        /// </summary>
        public string Key;
        /// <summary>
        /// Display strings kept apart from the numbers in the next lines, so the formatting is
        /// chosen by whoever fills the row.
        /// </summary>
        private string _name, _status, _user, _cpuT, _memT, _readT, _writeT,
                       _gpuT, _peakT, _wsT, _commitT, _cpuTimeT, _desc, _path, _prio, _ctxT, _group;
        private int _pid, _threads, _handles, _session, _depth, _order, _groupOrder;
        /// <summary>
        /// Raw numbers, kept separate from their text. Setting Cpu does not update CpuText, so
        /// callers must set each pair themselves.
        /// </summary>
        private double _cpu, _mem, _read, _write, _gpu, _peak, _ws, _commit, _cpuTime, _pf, _ctx;
        /// <summary>
        /// Per-cell background brushes. The disk brush is a single field shared by Read and Write.
        /// </summary>
        private Brush _cpuBg, _memBg, _diskBg, _gpuBg;
        private ImageSource _icon;
        private Thickness _indent;

        /// <summary>
        /// Network and frame-rate values follow the same number, text and brush pattern as the
        /// fields above.
        /// </summary>
        private double _net, _fps;
        private string _netT, _fpsT, _sig, _risk, _riskWhy;
        private Brush _netBg, _riskBg;
        /// <summary>
        /// Plain field, unlike Risk and RiskBg, so changing it notifies nothing.
        /// </summary>
        public int RiskLevel;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills name with the calling property's name. For example, setting Cpu
        /// from 0 to 12.5 raises "Cpu", and setting 12.5 again raises nothing.
        /// </summary>
        private void Set<T>(ref T field, T v, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Uses the default equality for T. Strings compare by content and Thickness compares
            // by value. For doubles, NaN counts as equal to NaN, so repeating NaN stays silent.
            if (EqualityComparer<T>.Default.Equals(field, v)) return;
            // The field is stored before the event fires, so handlers that read the property see
            // the new value.
            field = v;
            // The event fires on the thread of whoever calls the setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Name        { get => _name;     set => Set(ref _name, value); }
        public string Status      { get => _status;   set => Set(ref _status, value); }
        public string User        { get => _user;     set => Set(ref _user, value); }
        public string Description { get => _desc;     set => Set(ref _desc, value); }
        public string Path        { get => _path;     set => Set(ref _path, value); }
        public string Priority    { get => _prio;     set => Set(ref _prio, value); }
        public string Group       { get => _group;    set => Set(ref _group, value); }
        public int GroupOrder { get => _groupOrder; set => Set(ref _groupOrder, value); }
        public int Pid { get => _pid; set => Set(ref _pid, value); }
        public int Threads { get => _threads; set => Set(ref _threads, value); }
        public int Handles { get => _handles; set => Set(ref _handles, value); }
        public int Session { get => _session; set => Set(ref _session, value); }
        public double Cpu { get => _cpu; set => Set(ref _cpu, value); }
        public double Mem { get => _mem; set => Set(ref _mem, value); }
        public double Read { get => _read; set => Set(ref _read, value); }
        public double Write { get => _write; set => Set(ref _write, value); }
        public double Gpu { get => _gpu; set => Set(ref _gpu, value); }
        public double Peak { get => _peak; set => Set(ref _peak, value); }
        public double WorkingSet { get => _ws; set => Set(ref _ws, value); }
        public double Commit { get => _commit; set => Set(ref _commit, value); }
        public double CpuTime { get => _cpuTime; set => Set(ref _cpuTime, value); }
        public double PageFaults { get => _pf; set => Set(ref _pf, value); }
        public double CtxSwitches { get => _ctx; set => Set(ref _ctx, value); }
        public string CpuText { get => _cpuT; set => Set(ref _cpuT, value); }
        public string MemText { get => _memT; set => Set(ref _memT, value); }
        public string ReadText { get => _readT; set => Set(ref _readT, value); }
        public string WriteText { get => _writeT; set => Set(ref _writeT, value); }
        public string GpuText { get => _gpuT; set => Set(ref _gpuT, value); }
        public string PeakText { get => _peakT; set => Set(ref _peakT, value); }
        public string WsText { get => _wsT; set => Set(ref _wsT, value); }
        public string CommitText { get => _commitT; set => Set(ref _commitT, value); }
        public string CpuTimeText { get => _cpuTimeT; set => Set(ref _cpuTimeT, value); }
        public string CtxText { get => _ctxT; set => Set(ref _ctxT, value); }
        public Brush CpuBg { get => _cpuBg; set => Set(ref _cpuBg, value); }
        public Brush MemBg { get => _memBg; set => Set(ref _memBg, value); }
        public Brush DiskBg { get => _diskBg; set => Set(ref _diskBg, value); }
        public Brush GpuBg { get => _gpuBg; set => Set(ref _gpuBg, value); }
        public double Net { get => _net; set => Set(ref _net, value); }
        public string NetText { get => _netT; set => Set(ref _netT, value); }
        public Brush NetBg { get => _netBg; set => Set(ref _netBg, value); }
        public double Fps { get => _fps; set => Set(ref _fps, value); }
        public string FpsText { get => _fpsT; set => Set(ref _fpsT, value); }
        public string Signature { get => _sig; set => Set(ref _sig, value); }
        public string Risk { get => _risk; set => Set(ref _risk, value); }
        public string RiskWhy { get => _riskWhy; set => Set(ref _riskWhy, value); }
        public Brush RiskBg { get => _riskBg; set => Set(ref _riskBg, value); }
        /// <summary>
        /// Any ImageSource can be assigned here; the row does no loading of its own.
        /// </summary>
        public ImageSource Icon { get => _icon; set => Set(ref _icon, value); }
        public Thickness Indent { get => _indent; set => Set(ref _indent, value); }
        /// <summary>
        /// Starts as an empty string rather than null, unlike the other strings, so a binding shows
        /// nothing until a value is set.
        /// </summary>
        private string _arrow = "";
        public string Arrow { get => _arrow; set => Set(ref _arrow, value); }
        /// <summary>
        /// Depth, Indent and TreeOrder are independent properties. Changing Depth does not
        /// recompute Indent, so callers update both.
        /// </summary>
        public int Depth { get => _depth; set => Set(ref _depth, value); }
        public int TreeOrder { get => _order; set => Set(ref _order, value); }
        /// <summary>
        /// Plain field with no notification, so changing it does not refresh any binding on its
        /// own.
        /// </summary>
        public bool Visible = true;
    }
}
