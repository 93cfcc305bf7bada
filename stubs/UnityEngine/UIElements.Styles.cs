// Stand-in for UI Toolkit's inline styles (UnityEngine.UIElements): IStyle with the properties
// the plug-in and the stand-in game set, the Style* value types and their enums. Styles are
// only stored; nothing reads them but resolvedStyle.display and picking.
using System;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Position { Relative, Absolute }
    public enum WhiteSpace { Normal, NoWrap }
    public enum Overflow { Visible, Hidden }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum Repeat { NoRepeat, Space, Round, Repeat }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }

    /// <summary>An element's inline style. Every property starts with the keyword Null (not set).</summary>
    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength fontSize { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleScale scale { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleBackgroundRepeat backgroundRepeat { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleBackgroundSize backgroundSize { get; set; } = StyleKeyword.Null;
        public StyleBackgroundRepeat backgroundRepeat { get; set; } = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionX { get; set; } = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionY { get; set; } = StyleKeyword.Null;
    }

    /// <summary>
    /// Unity's IResolvedStyle also gives laid-out sizes, colours and other computed values; this
    /// stub gives display only.
    /// </summary>
    public interface IResolvedStyle
    {
        /// <summary>The inline display when set, Flex otherwise (there are no style sheets to resolve).</summary>
        DisplayStyle display { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _element;
        public ResolvedStyle(VisualElement element) { _element = element; }

        public DisplayStyle display
        {
            get
            {
                var inline = _element.style.display;
                return inline.keyword == StyleKeyword.Undefined ? inline.value : DisplayStyle.Flex;
            }
        }
    }

    // ---- values ----

    public record struct Length
    {
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public LengthUnit unit { get; set; }
    }

    public record struct Scale
    {
        public Scale(Vector3 scale) { value = scale; }
        public Vector3 value { get; set; }
    }

    /// <summary>
    /// Unity's Background can also hold a texture, a render texture or a vector image; this stub
    /// holds only a sprite.
    /// </summary>
    public record struct Background
    {
        public Sprite sprite { get; set; }
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
    }

    /// <summary>
    /// Unity's BackgroundSize also carries x and y lengths for the Length size type; this stub
    /// keeps only sizeType.
    /// </summary>
    public record struct BackgroundSize
    {
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; }
        public BackgroundSizeType sizeType { get; set; }
    }

    public record struct BackgroundRepeat
    {
        public BackgroundRepeat(Repeat repeatX, Repeat repeatY) { x = repeatX; y = repeatY; }
        public Repeat x { get; set; }
        public Repeat y { get; set; }
    }

    /// <summary>
    /// Unity's BackgroundPosition also carries an offset length; this stub keeps only the keyword.
    /// </summary>
    public record struct BackgroundPosition
    {
        public BackgroundPosition(BackgroundPositionKeyword keyword) { this.keyword = keyword; }
        public BackgroundPositionKeyword keyword { get; set; }
    }

    // ---- style values: a value, or a keyword (Undefined when the value counts) ----

    public record struct StyleLength
    {
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public StyleLength(float v) : this(new Length(v)) { }
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    public record struct StyleFloat
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
    }

    public record struct StyleColor
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
    }

    public record struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
    }

    public record struct StyleScale
    {
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
    }

    public record struct StyleBackground
    {
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
    }

    public record struct StyleBackgroundSize
    {
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword keyword) => new StyleBackgroundSize(keyword);
    }

    public record struct StyleBackgroundRepeat
    {
        public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundRepeat(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public BackgroundRepeat value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
        public static implicit operator StyleBackgroundRepeat(StyleKeyword keyword) => new StyleBackgroundRepeat(keyword);
    }

    public record struct StyleBackgroundPosition
    {
        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public BackgroundPosition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
        public static implicit operator StyleBackgroundPosition(StyleKeyword keyword) => new StyleBackgroundPosition(keyword);
    }
}
