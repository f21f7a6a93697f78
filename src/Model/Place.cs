using System;

namespace Zalnovel.Model
{
    /// <summary>Позиция на экране</summary>
    public struct Place : IEquatable<Place>
    {
        /// <summary>Смещение относительно начала, стобцов</summary>
        public int Column;

        /// <summary>Смещение относительно начала, строк</summary>
        public int Line;

        /// <summary>Создает экземпляр позиции</summary>
        /// <param name="iChar">Смещение относительно начала, стобцов</param>
        /// <param name="iLine">Смещение относительно начала, строк</param>
        public Place(int iChar, int iLine)
        {
            Column = iChar;
            Line = iLine;
        }

        /// <summary>Сдвинуть позицию в направлении</summary>
        public void Offset(int dx, int dy)
        {
            // Mutates this copy only; on a struct held in a read-only field or returned from a
            // property the change is lost.
            this.Column += dx;
            this.Line += dy;
        }

        /// <summary>Проверка на равенство с другой позицией</summary>
        public bool Equals(Place other)
        {
            return Column == other.Column && Line == other.Line;
        }

        /// <summary>Проверка на равенство с другим объектом</summary>
        public override bool Equals(Object obj)
        {
            return obj is Place && Equals((Place)obj);
        }

        /// <summary>Хеш-код позиции</summary>
        public override int GetHashCode()
        {
            // XOR of the two fields, so a position and its transpose share a hash: (1,2) and (2,1)
            // collide.
            return Column.GetHashCode() ^ Line.GetHashCode();
        }

        /// <summary>Не равно</summary>
        public static bool operator !=(Place p1, Place p2)
        {
            return !p1.Equals(p2);
        }

        /// <summary>Равно</summary>
        public static bool operator ==(Place p1, Place p2)
        {
            return p1.Equals(p2);
        }

        /// <summary>
        /// Orders by line first, then by column within the same line; for example (5,1) &lt; (0,2).
        /// </summary>
        public static bool operator <(Place p1, Place p2)
        {
            return p1.Line < p2.Line || (p1.Line <= p2.Line && p1.Column < p2.Column);
        }

        public static bool operator <=(Place p1, Place p2)
        {
            // Equality is checked first so that equal positions satisfy the operator; the strict
            // part alone would return false.
            return p1.Equals(p2) || (p1.Line < p2.Line || (p1.Line <= p2.Line && p1.Column < p2.Column));
        }

        public static bool operator >(Place p1, Place p2)
        {
            return p1.Line > p2.Line || (p1.Line >= p2.Line && p1.Column > p2.Column);
        }

        public static bool operator >=(Place p1, Place p2)
        {
            return p1.Equals(p2) || (p1.Line > p2.Line || (p1.Line >= p2.Line && p1.Column > p2.Column));
        }

        /// <summary>Возвращает позицию в левом верхнем углу экрана.</summary>
        public static Place Empty { get { return new Place(); } }

        /// <summary>Координаты объекта, погруженные в текст</summary>
        public override string ToString()
        {
            // Column comes before line, matching the constructor order, not the comparison order.
            return "(" + Column + "," + Line + ")";
        }
    }
}
