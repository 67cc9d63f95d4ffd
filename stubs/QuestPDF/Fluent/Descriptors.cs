// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>Adds items to a column: stacked top to bottom, <see cref="Spacing"/> apart.</summary>
    public sealed class ColumnDescriptor
    {
        private readonly ColumnElement _column;

        internal ColumnDescriptor(ColumnElement column) => _column = column;

        public void Spacing(float value) => _column.Spacing = value;

        public IContainer Item()
        {
            var slot = new Slot();
            _column.Items.Add(slot);
            return slot;
        }
    }

    /// <summary>Adds items to a row, left to right.</summary>
    public sealed class RowDescriptor
    {
        private readonly RowElement _row;

        internal RowDescriptor(RowElement row) => _row = row;

        /// <summary>An item exactly <paramref name="size"/> points wide.</summary>
        public IContainer ConstantItem(float size)
        {
            var slot = new Slot();
            _row.AddConstant(slot, size);
            return slot;
        }

        /// <summary>An item sharing the width the constant items leave, in proportion to <paramref name="size"/>.</summary>
        public IContainer RelativeItem(float size = 1)
        {
            var slot = new Slot();
            _row.AddRelative(slot, size);
            return slot;
        }
    }

    /// <summary>Defines a table's columns and adds its cells, left to right and row by row.</summary>
    public sealed class TableDescriptor
    {
        private readonly TableElement _table;

        internal TableDescriptor(TableElement table) => _table = table;

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
            => handler(new TableColumnsDefinitionDescriptor(_table));

        public IContainer Cell()
        {
            var slot = new Slot();
            _table.Cells.Add(slot);
            return slot;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement _table;

        internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

        /// <summary>A column whose width is its share of the table width, by weight.</summary>
        public void RelativeColumn(float size = 1) => _table.ColumnWeights.Add(size);
    }
}
