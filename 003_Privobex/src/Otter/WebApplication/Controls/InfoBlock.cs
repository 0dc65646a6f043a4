/*
 * Renders an inline span whose CSS classes mark it as one kind of status message, chosen by
 * BlockType and optionally solid. The static factories create a block of one type from the given
 * content. The classes are applied when the block is written.
 */
using System;
using System.Web.UI;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    //<span class="info-block warning solid">Warning: No active agent found.</span>
    public class InfoBlock : Span
    {
        /// <summary>
        /// The factories differ only in the BlockType they set, and Solid keeps its default.
        /// </summary>
        public static InfoBlock Warning(params object[] content) { return new InfoBlock(content) { BlockType = InfoBlockType.Warning }; }
        public static InfoBlock Error(params object[] content) { return new InfoBlock(content) { BlockType = InfoBlockType.Error }; }
        public static InfoBlock Success(params object[] content) { return new InfoBlock(content) { BlockType = InfoBlockType.Success }; }
        public static InfoBlock Info(params object[] content) { return new InfoBlock(content) { BlockType = InfoBlockType.Info }; }
        public static InfoBlock Drifted(params object[] content) { return new InfoBlock(content) { BlockType = InfoBlockType.Drifted }; }
        public static InfoBlock Pending(params object[] content) { return new InfoBlock(content) { BlockType = InfoBlockType.Pending }; }
        public static InfoBlock Unknown(params object[] content) { return new InfoBlock(content) { BlockType = InfoBlockType.Unknown }; }
        public static InfoBlock Executing(params object[] content) { return new InfoBlock(content) { BlockType = InfoBlockType.Executing }; }
        public static InfoBlock None(params object[] content) { return new InfoBlock(content) { BlockType = InfoBlockType.None }; }

        public InfoBlock()
        {
        }
        public InfoBlock(params object[] content)
            : base(content)
        {
        }
        public InfoBlock(object content)
            : base(content)
        {
        }

        public InfoBlockType BlockType { get; set; }
        /// <summary>
        /// Defaults to true, so blocks get the solid class unless a caller turns it off.
        /// </summary>
        public bool Solid { get; set; } = true;

        /// <summary>
        /// Lowercases the enum member name, so InfoBlockType.Drifted yields the class drifted.
        /// Subclasses can override this to use another name.
        /// </summary>
        protected virtual string GetBlockName()
        {
            return this.BlockType.ToString().ToLower();
        }

        /// <summary>
        /// The classes are added before the call to the base so they are part of the rendered tag.
        /// </summary>
        protected override void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            AddClass("info-block");
            AddClass(this.GetBlockName());
            if (this.Solid)
                AddClass("solid");
            base.Write(writer, innerStrategy);
        }
    }
}
