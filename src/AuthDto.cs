using System;
using System.Collections.Generic;

namespace Tides
{
    /// <summary>
    /// Email, Lang and FullName start empty, while Name, Secret and Version start null.
    /// </summary>
    [Serializable] public class AuthReq { public string Name, Secret, Version; public bool Create; public string Email = "", Lang = "", FullName = ""; }
    [Serializable] public class ContaReq { public string Login = "", Secret = "", NewSecret = "", Email = "", Code = "", Lang = "", Version = ""; }
    [Serializable] public class ContaReply { public bool Ok, EmailOk; public int Wait; public string Message = "", Email = "", PendingEmail = "", Debug = ""; }

    [Serializable]
    public class AuthReply
    {
        /// <summary>
        /// Chars starts as an empty list, so a reply built here always has a non-null list.
        /// </summary>
        public bool EmailOk; public bool Ok; public string Message, Token; public int Faction, BalanceVer; public string Name = "", Email = "", Debug = ""; public string FullName = "";
        public List<CharInfo> Chars = new List<CharInfo>(); public string Balance = "";
    }

    // Resto do contrato: comandos que o cliente manda p/ o servidor
    [Serializable] public class Cmd { public string K, Id, S, S2; public int A, B; public float X, Y, Z; }
    [Serializable]
    public class TickReq
    {
        public int Seq, SelfVer; public int Anim; public float X, Y, Z, Yaw, Pitch;
        public bool Mounted, Blocking; public string Zone = ""; // zona em que estou
        /// <summary>
        /// An empty list by default, so a tick with no commands still carries Cmds.
        /// </summary>
        public List<Cmd> Cmds = new List<Cmd>();
    }
    [Serializable] public class Ev
    {
        public string K, S; public int A, B, C; public float X, Y, Z;
        // Os mesmos campos por outros nomes (fora do JSON): tipo, texto, dano/valor (B), autor (C);
        // Det: o golpe foi aparado; Fx.Type: o efeito de um evento "fx" (S).
        public string Type => K;
        public string Text => S;
        public int Dmg => B;
        public int Burst => B;
        public int Attacker => C;
        public bool Det => S == "parry";
        public FxRef Fx => new FxRef { Type = S };
        public sealed class FxRef { public string Type; }
    }
}
