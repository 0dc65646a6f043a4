using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A short status label: a span with the classes "info-block", the block type's name and,
    /// when solid, "solid".
    /// </summary>
    public class InfoBlock : Span
    {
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
        /// True by default, so the factory methods give solid blocks unless Solid is set false.
        /// </summary>
        public bool Solid { get; set; } = true;

        public static InfoBlock Info(params object[] content) => new(content) { BlockType = InfoBlockType.Info };
        public static InfoBlock Success(params object[] content) => new(content) { BlockType = InfoBlockType.Success };
        public static InfoBlock Warning(params object[] content) => new(content) { BlockType = InfoBlockType.Warning };
        public static InfoBlock Error(params object[] content) => new(content) { BlockType = InfoBlockType.Error };
        public static InfoBlock Drifted(params object[] content) => new(content) { BlockType = InfoBlockType.Drifted };
        public static InfoBlock Pending(params object[] content) => new(content) { BlockType = InfoBlockType.Pending };
        public static InfoBlock Executing(params object[] content) => new(content) { BlockType = InfoBlockType.Executing };
        public static InfoBlock Unknown(params object[] content) => new(content) { BlockType = InfoBlockType.Unknown };
        public static InfoBlock None(params object[] content) => new(content) { BlockType = InfoBlockType.None };

        /// <summary>
        /// Virtual so a subclass can write another class name; for example, SuperDisabled gives
        /// "superdisabled".
        /// </summary>
        protected virtual string GetBlockName() => this.BlockType.ToString().ToLowerInvariant();

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var classes = this.Classes;
            // This check keeps repeated writes from adding the classes twice. If the caller
            // already added "info-block", the type and "solid" classes are never added.
            if (!classes.Contains("info-block"))
            {
                // Inserted at the front, ahead of the caller's classes. A Warning block with class
                // "x" writes "info-block warning x solid".
                classes.Insert(0, "info-block");
                classes.Insert(1, this.GetBlockName());
                if (this.Solid)
                    classes.Add("solid");
            }

            base.WriteHtml(writer);
        }
    }
}
