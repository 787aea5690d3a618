/*
 * Immutable outcome of loading a pack. The factories decide what a caller gets: a document with no
 * errors on success, or no document with the given errors on failure, with warnings kept in both
 * cases.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Contracts.Packs
{
    /// <summary>
    /// 表示产品包加载或校验的结果，包含成功时的文档对象、失败时的错误列表和最终产生的警告信息。
    /// </summary>
    public sealed class PackLoadResult<TDocument>
        where TDocument : class
    {
        private PackLoadResult(
            string packPath,
            TDocument document,
            IReadOnlyList<string> errors,
            IReadOnlyList<string> warnings)
        {
            // Null inputs become empty values, so callers can read PackPath, Errors and Warnings
            // without null checks.
            PackPath = packPath ?? string.Empty;
            Document = document;
            Errors = errors ?? Array.Empty<string>();
            Warnings = warnings ?? Array.Empty<string>();
        }

        /// <summary>
        /// 文件路径。
        /// </summary>
        public string PackPath { get; }

        /// <summary>
        /// 文档对象。
        /// </summary>
        public TDocument Document { get; }

        /// <summary>
        /// 错误列表。
        /// </summary>
        public IReadOnlyList<string> Errors { get; }

        /// <summary>
        /// 警告列表。
        /// </summary>
        public IReadOnlyList<string> Warnings { get; }

        /// <summary>
        /// 解析加载是否成功。
        /// </summary>
        public bool Success => Document != null && Errors.Count == 0;

        /// <summary>
        /// 创建成功结果。
        /// </summary>
        public static PackLoadResult<TDocument> CreateSuccess(
            string packPath,
            TDocument document,
            IReadOnlyList<string> warnings)
        {
            // Success is computed from Document, so passing a null document here still yields a
            // result whose Success is false.
            return new PackLoadResult<TDocument>(
                packPath,
                document,
                Array.Empty<string>(),
                warnings);
        }

        /// <summary>
        /// 创建失败结果。
        /// </summary>
        public static PackLoadResult<TDocument> CreateFailure(
            string packPath,
            IReadOnlyList<string> errors,
            IReadOnlyList<string> warnings)
        {
            // Even with a null or empty error list, a failure has Success false because Document
            // is null.
            return new PackLoadResult<TDocument>(
                packPath,
                null,
                errors,
                warnings);
        }
    }
}
