namespace Zalvavio;

/// <summary>新增 / 查看一笔收支的结果。</summary>
public enum EntryResult { None, Saved, Deleted }
