/*
 * Models the linearizer table screen. LinearizerDataModel tracks whether the table is enabled and
 * whether anything was edited, and it holds the rows as LinearizerTableModel items plus their raw
 * text lines. Each row flags itself through IsIndexChanged when its index, frequency or K-factor
 * is edited after first being set. The setters here only ever raise the change flags and never
 * clear them, except IsLTEnabledChanged, which each assignment of LinearizerTableEnabled
 * recomputes.
 */
using GalreVo.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalreVo.Models
{
    public class LinearizerDataModel:BaseViewModel
    {
        /// <summary>
        /// The add, delete and overall change flags start true, so a new model reports changes
        /// before any edit.
        /// </summary>
        bool isAddChanged = true;
        bool isDeleteChanged = true;
        bool isRT50Device;
        bool isChanged = true;
        bool linearizerTableEnabled;
        bool isLTEnabledChanged;
        List<LinearizerTableModel> linearizerTableDataList;
        List<string> linearizerDataList;

        public bool IsRT50Device
        {
            get => isRT50Device;
            set => RaiseAndSetIfChanged(ref isRT50Device, value);
        }
        public bool IsAddChanged
        {
            get => isAddChanged;
            set => RaiseAndSetIfChanged(ref isAddChanged, value);
        }

        public bool IsDeleteChanged 
        {
            get => isDeleteChanged;
            set => RaiseAndSetIfChanged(ref isDeleteChanged, value);

        }

        /// <summary>
        /// Equals to true if any linearizer data item is added or removed from the existing data item
        /// </summary>
        public bool IsChanged
        {
            get => isChanged;
            set => RaiseAndSetIfChanged(ref isChanged, value);
        }

        public bool LinearizerTableEnabled 
        { 
            get => linearizerTableEnabled;
            set
            {
                // Cleared first so the flag reflects only this assignment. Assigning the current
                // value again leaves it false, while a different value sets it and IsChanged to
                // true.
                IsLTEnabledChanged = false;
                if (LinearizerTableEnabled != value)
                {
                    IsChanged = true;
                    IsLTEnabledChanged = true;
                }
                RaiseAndSetIfChanged(ref linearizerTableEnabled, value);
            }
        }

        public bool IsLTEnabledChanged 
        { 
            get => isLTEnabledChanged; 
            set => RaiseAndSetIfChanged(ref isLTEnabledChanged, value);
        }

        public List<LinearizerTableModel> LinearizerTableDataList 
        { 
            get => linearizerTableDataList;
            set => RaiseAndSetIfChanged(ref linearizerTableDataList, value);
        }

        public List<string> LinearizerDataList { get => linearizerDataList; set => RaiseAndSetIfChanged(ref linearizerDataList, value); }
        public string LinearizerData { get => linearizerData; set => RaiseAndSetIfChanged(ref linearizerData, value); }

        string linearizerData;
    }

    /// <summary>
    /// Model class for Linearizer Data
    /// </summary>
    public class LinearizerTableModel: BaseViewModel
    {
        bool isIndexChanged;
        int index;
        string lTFrequency;
        string lTKFactor;
        bool selectedRow;

        public bool IsIndexChanged
        {
            get => isIndexChanged;
            set => RaiseAndSetIfChanged(ref isIndexChanged, value);
        }

        public int Index
        {
            get => index;
            set
            {
                // Only a different index marks the row as edited.
                if (index != value)
                {
                    IsIndexChanged = true;
                }
                RaiseAndSetIfChanged(ref index, value);
            }
        }
        public string LTFrequency
        {
            get => lTFrequency;
            set
            {
                // The first assignment, made while the field is still null, counts as loading and
                // does not mark the row. Later differing values mark it and notify before the
                // field is stored.
                if (lTFrequency != null)
                {
                    if (lTFrequency != value)
                    {
                        IsIndexChanged = true;
                        OnPropertyChanged(nameof(LTFrequency));
                    }
                }
                RaiseAndSetIfChanged(ref lTFrequency, value);
            }
        }
        public string LTKFactor
        {
            get => lTKFactor;
            set
            {
                if (lTKFactor != null)
                {
                    // Same rule as the frequency: a null field means the first load, which leaves
                    // the row unmarked.
                    if (lTKFactor != value)
                    {
                        IsIndexChanged = true;
                        OnPropertyChanged(nameof(LTKFactor));
                    }
                }
                RaiseAndSetIfChanged(ref lTKFactor, value);
            }
        }

        public bool SelectedRow { get => selectedRow; set=>RaiseAndSetIfChanged(ref selectedRow, value); }
    }
}
