// Stand-in for Microsoft.Office.Core (the Office shared library, not served by any registry here): the
// ribbon interfaces, the contact card, command bars and language settings that src/ uses.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID { msoLanguageIDInstall = 1, msoLanguageIDUI = 2 }

    public enum MsoContactCardAddressType
    {
        msoContactCardAddressTypeUnknown = 0,
        msoContactCardAddressTypeOutlook = 1,
        msoContactCardAddressTypeSMTP = 2,
        msoContactCardAddressTypeIM = 3
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
    }

    public interface IMsoContactCard
    {
        string Address { get; }
        MsoContactCardAddressType AddressType { get; }
    }

    public class CommandBar
    {
        public CommandBar(string name, int height) { Name = name; Height = height; }
        public string Name { get; }
        public int Height { get; }
    }

    public class CommandBars
    {
        private readonly List<CommandBar> bars = new List<CommandBar>();
        public CommandBars(params CommandBar[] bars) { this.bars.AddRange(bars); }
        public CommandBar this[object Index]
        {
            get { return Index is int i ? bars[i - 1] : bars.Find(b => b.Name == (string)Index); }
        }
    }

    /// <summary>The UI language as an LCID, indexed the way the add-in reads it.</summary>
    public class LanguageSettings
    {
        private readonly Dictionary<MsoAppLanguageID, int> ids = new Dictionary<MsoAppLanguageID, int>();
        public LanguageSettings(int uiLanguageId) { ids[MsoAppLanguageID.msoLanguageIDUI] = uiLanguageId; ids[MsoAppLanguageID.msoLanguageIDInstall] = uiLanguageId; }
        public int this[MsoAppLanguageID id] { get { return ids[id]; } }
    }
}
