using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO.Packaging;
using System.Threading;
using System.Text;

namespace Templating
{
    /// <summary>
    /// Синхронизирует расположение элементов шаблона с привязками в связанной части документа.
    /// </summary>
    internal sealed class PartSynchronizer
    {
        readonly PartDocument template; // Часть с элементами шаблона.
        readonly PartDocument documentBase; // Часть с привязками, расположение которых обновляется.

        // Список элементов шаблона, сопоставленных с привязками.
        readonly List<SyncEntry> elements;
        
        bool documentIsChanged;

        static readonly XName anchorName;
        static readonly XName anchorColumnName;
        static readonly XName anchorRowName;

        readonly StringBuilder stringBuilder;

        /// <summary>
        /// Пустой список элементов.
        /// </summary>
        public static readonly List<SyncEntry> EmptyEntries;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="template">Часть, содержащая элементы шаблона.</param>
        /// <param name="documentBase">Часть, содержащая привязки.</param>
        public PartSynchronizer(PackagePart template, PackagePart documentBase)
        {
            elements = new List<SyncEntry>();
            stringBuilder = new StringBuilder();
            this.template = new PartDocument(template);
            this.documentBase = new PartDocument(documentBase);

            // Элементы шаблона сопоставляются с привязками по порядку следования.
            var anchors = this.documentBase.Document.Descendants(anchorName).ToList();
            var index = 0;

            // Elements without the location attribute are skipped and do not consume an anchor, so
            // pairing is strictly by order among elements that have one. Once anchors run out, the
            // remaining elements are left unmatched.
            foreach (var element in this.template.Document.Descendants(XmlNames.XmlName37))
            {
                var location = element.Attribute(StringTable.jbq(4474));

                if (location == null || index >= anchors.Count)
                {
                    continue;
                }

                // The anchor's parent is stored as the target, so removing or cloning an entry
                // removes or copies the whole anchor container, not just the anchor element.
                elements.Add(new SyncEntry(element, location, anchors[index++].Parent, this));
            }
        }
        
        /// <summary>
        /// Возвращает сопоставленные элементы.
        /// </summary>
        public IEnumerable<SyncEntry> GetEntries()
        {
            return elements;
        }
        
        /// <summary>
        /// Удаляет указанные элементы из документа.
        /// </summary>
        /// <param name="elements">Элементы, подлежащие удалению из документа.</param>
        public void RemoveEntries(List<SyncEntry> elements)
        {
            // The flag is set even for an empty list, so a later Flush still writes both parts.
            documentIsChanged = true;

            foreach (var element in elements)
            {
                // Removing a source or target that is already detached throws, so each entry must
                // be passed only once.
                element.SourceElement.Remove();
                element.TargetElement.Remove();

                // List.Remove compares by reference, so only the same SyncEntry instance is
                // removed from the tracked list.
                this.elements.Remove(element);
            }
        }

        /// <summary>
        /// Проводит клонирование элементов.
        /// </summary>
        /// <param name="elements">Клонируемые элементы.</param>
        /// <param name="rows">Смещение копий по строкам.</param>
        /// <param name="columns">Смещение копий по столбцам.</param>
        /// <returns>Созданные в результате клонирования элементы.</returns>
        /// <remarks>Если входной список элементов пуст или не задан, возвращается значение null.</remarks>
        public List<SyncEntry> CloneEntries(List<SyncEntry> elements, int rows, int columns)
        {
            if (elements == null || elements.Count == 0)
            {
                // Callers get null, not EmptyEntries, for empty input and must check for it.
                return null;
            }

            var cloned = new List<SyncEntry>(elements.Count);

            foreach (var element in elements)
            {
                // Each clone is appended to its parent after the source, and the synchronizer's
                // list grows while the input list is only read, so passing GetEntries() here would
                // fail on enumeration.
                var elementInfo = element.Clone(rows, columns);
                this.elements.Add(elementInfo);
                cloned.Add(elementInfo);
            }

            documentIsChanged = true;

            return cloned;
        }

        /// <summary>
        /// Обновляет привязки и записывает обе части, если были изменения.
        /// </summary>
        /// <param name="token">Токен отмены операции.</param>
        public void Flush(CancellationToken token)
        {
            if (!documentIsChanged)
            {
                return;
            }

            // Pending positions are written into the XML before the parts are saved; skipping this
            // would save stale anchor values.
            foreach (var element in elements)
            {
                element.UpdateValues();
            }

            // The template part is saved first; if cancellation stops the second save, the parts
            // can disagree and the flag stays set for a retry.
            PackageHelper.SaveDocument(template.Part, template.Document, token);
            PackageHelper.SaveDocument(documentBase.Part, documentBase.Document, token);

            // The flag is cleared only after both saves return; an exception leaves it set.
            documentIsChanged = false;
        }

        static PartSynchronizer()
        {
            anchorName = XName.Get(StringTable.jbq(42986), StringTable.jbq(43010));
            anchorColumnName = XName.Get(StringTable.jbq(43090), StringTable.jbq(43010));
            anchorRowName = XName.Get(StringTable.jbq(14056), StringTable.jbq(43010));
            EmptyEntries = new List<SyncEntry>(0);
        }

        /// <summary>
        /// Элемент шаблона, сопоставленный с привязкой.
        /// </summary>
        internal class SyncEntry
        {
            /// <summary>
            /// Элемент шаблона.
            /// </summary>
            public readonly XElement SourceElement;
            readonly XElement[] textElements;
            readonly XAttribute location;

            /// <summary>
            /// Привязка в связанной части.
            /// </summary>
            public readonly XElement TargetElement;

            /// <summary>
            /// Текущее расположение элемента.
            /// </summary>
            public RangeReference.CellPosition Position;
            RangeReference.CellPosition previousPosition;
            bool isChanged;
            readonly PartSynchronizer synchronizer;

            /// <summary>
            /// Содержит ли текст элемента метки для замены.
            /// </summary>
            public readonly bool HasPlaceholder;

            static readonly XName textName;

            /// <summary>
            /// Инициализирует новый элемент.
            /// </summary>
            /// <param name="source">Элемент шаблона.</param>
            /// <param name="location">Атрибут, содержащий расположение элемента в шаблоне.</param>
            /// <param name="target">Привязка в связанной части.</param>
            /// <param name="synchronizer">Владелец элемента.</param>
            public SyncEntry(XElement source, XAttribute location, XElement target, PartSynchronizer synchronizer)
            {
                SourceElement = source;
                TargetElement = target;
                this.location = location;
                Position = RangeReference.ParseCell(location.Value);
                previousPosition = Position;
                textElements = SourceElement.Descendants(textName).ToArray();
                this.synchronizer = synchronizer;

                var hasPlaceholder = false;

                foreach (var element in textElements)
                {
                    // Placeholder detection only looks for an opening bracket character in any
                    // text node, so text split across nodes is still detected.
                    hasPlaceholder = hasPlaceholder || element.Value.Contains('[') || element.Value.Contains('<') || element.Value.Contains('{');
                }

                HasPlaceholder = hasPlaceholder;
            }

            /// <summary>
            /// Собирает текст элемента.
            /// </summary>
            public string GetText()
            {
                // The builder is shared by all entries of one synchronizer, so GetText and
                // ReplacePlaceholder must not run concurrently or nested.
                var builder = synchronizer.stringBuilder;
                builder.Length = 0;

                foreach (var element in textElements)
                {
                    builder.Append(element.Value);
                }

                return builder.ToString();
            }

            /// <summary>
            /// Смещает расположение элемента.
            /// </summary>
            /// <param name="columns">Смещение по столбцам.</param>
            /// <param name="rows">Смещение по строкам.</param>
            public void Shift(int columns, int rows)
            {
                isChanged = true;
                // Row and Column both change by the offset, e.g. Row 2 and Column 5 shifted by
                // columns 1, rows 3 gives Row 3, Column 8.
                Position = new RangeReference.CellPosition(Position.Row + columns, Position.Column + rows);
                synchronizer.documentIsChanged = true;
            }

            /// <summary>
            /// Создает копию элемента вместе с привязкой.
            /// </summary>
            /// <param name="rows">Смещение копии по строкам.</param>
            /// <param name="columns">Смещение копии по столбцам.</param>
            /// <returns>Копия элемента.</returns>
            internal SyncEntry Clone(int rows, int columns)
            {
                // Pending changes are applied first so the copied XML holds the current location
                // and anchor values, and the clone starts from a consistent baseline.
                UpdateValues();

                var source = new XElement(SourceElement);
                SourceElement.Parent.Add(source);

                var target = new XElement(TargetElement);
                TargetElement.Parent.Add(target);

                // The clone parses its position from the copied attribute, then Shift marks it
                // changed so its anchor is offset relative to the original on the next update.
                var clone = new SyncEntry(source, source.Attribute(StringTable.jbq(4474)), target, synchronizer);
                clone.Shift(columns, rows);

                return clone;
            }

            /// <summary>
            /// Заменяет метку в тексте элемента на значение.
            /// </summary>
            /// <param name="name">Заменяемая метка.</param>
            /// <param name="value">Значение; null заменяется пустой строкой.</param>
            public void ReplacePlaceholder(string name, object value)
            {
                PackageHelper.ReplaceInRuns(textElements, name, value != null ? value.ToString() : string.Empty, true, synchronizer.stringBuilder);
                isChanged = true;
                // Applying values immediately keeps the template attribute and anchor in step with
                // Position after each replacement.
                UpdateValues();
                synchronizer.documentIsChanged = true;
            }

            /// <summary>
            /// Переносит изменённое расположение в атрибут шаблона и в привязку.
            /// </summary>
            public void UpdateValues()
            {
                if (!isChanged)
                {
                    return;
                }

                isChanged = false;
                // The attribute is rebuilt from Column via ColumnNameAt followed by Row, so the
                // two fields are written in that order.
                location.Value = RangeReference.ColumnNameAt(Position.Column) + Position.Row;

                // Anchors are moved by the difference since the last update, not set absolutely,
                // so previousPosition must be refreshed after every apply.
                var columnShift = Position.Row - previousPosition.Row;
                var rowShift = Position.Column - previousPosition.Column;
                var anchor = TargetElement.Element(anchorName);
                var column = anchor != null ? anchor.Element(anchorColumnName) : null;
                var row = anchor != null ? anchor.Element(anchorRowName) : null;

                // A missing anchor or child is skipped silently, but previousPosition is still
                // advanced, so that shift is never applied later.
                if (columnShift != 0 && column != null)
                {
                    column.Value = (PackageHelper.ParseDigits(column.Value) + columnShift).ToString();
                }

                if (rowShift != 0 && row != null)
                {
                    row.Value = (PackageHelper.ParseDigits(row.Value) + rowShift).ToString();
                }

                previousPosition = Position;
            }

            static SyncEntry()
            {
                textName = XName.Get(StringTable.jbq(702), StringTable.jbq(4318));
            }
        }
    }
}
