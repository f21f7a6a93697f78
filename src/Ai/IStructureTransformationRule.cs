using Zalnovel.Model;

namespace Zalnovel.Ai
{
    /// <summary>
    /// TryFire may be called on any tree, since it leaves root unchanged without a match. Fire
    /// expects a match already found for root. Both results signal whether the series of
    /// transformations should go on.
    /// </summary>
    public interface IStructureTransformationRule
    {
        /// <summary>
        /// Образец для сопоставления
        /// </summary>
        /// <returns>Корень дерева образца для сопоставления</returns>
        MetaTextLine GetPattern();

        /// <summary>
        /// Трансформация дерева root, используя сопоставленный с ней образец
        /// </summary>
        /// <param name="root">Преобразуемое дерево (с корнем в root)</param>
        /// <param name="match">Сопоставление образца дереву</param>
        /// <returns>Возвращает true если возникает запрос о необходимости продолжения серии преобразований</returns>
        bool Fire(MetaTextLine root, StructuralMatchResult match);

        /// <summary>
        /// Применяет правило преобразования к дереву root. Дерево изменяется только если с ним сопоставляется образец.
        /// </summary>
        /// <param name="root">Преобразуемое дерево (с корнем в root)</param>
        /// <returns>Возвращает true если возникает запрос о необходимости продолжения серии преобразований</returns>
        bool TryFire(MetaTextLine root);
    }
}
