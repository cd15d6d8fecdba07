namespace Mimerex.ImportAD.Util
{
    /// <summary>
    /// The command line switches; each is written as "/" and its name in lower case.
    /// </summary>
    enum CmdParam
    {
        AdPath, Conn, Server, Db, Users, Objects, ObjectParentId, UserMap, Login, Pswd,
        Progress, Wait, Help, Log, NoPortraits, DateTimeFormat
    }
}
