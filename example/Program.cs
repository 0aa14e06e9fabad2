// ホスト側の例: regasm と CAO エンジンの役割を、標準入力の行で操作する。
// dotnet run --project example -- "ConnMode=1,IP=127.0.0.1,Port=5760"
//   COMMAND p1,p2,...  : Execute(COMMAND, 文字列配列)
//   VAR NAME           : AddVariable(NAME).Value
//   VARS               : 変数名一覧
using CaoProv.DorvaLin.MAVLink_CLIENT;
using ORiN2.ManagedCaoProvBase;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

Type type = typeof(CaoManagedProvController);

// regasm: 登録関数の呼び出し
Register<ComRegisterFunctionAttribute>(type);

// CAO エンジン: ProgId からコントローラを生成し、通知を受けて接続する
CaoManagedProvControllerBase controller = CaoManagedProvControllerBase.CreateInstance(type.GetCustomAttribute<ProgIdAttribute>().Value);
// Attached before Connect, so messages raised while connecting are printed too.
controller.OnMessage += message => Console.WriteLine($"OnMessage {message.Number} {message.Description} {Spell(message.Value)}");
controller.Connect("", args.Length > 0 ? args[0] : "");

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits at the first space only: "MOVE 1,2" gives MOVE and "1,2", and a blank line gives one
    // empty word for the empty case.
    string[] words = line.Trim().Split(' ', 2);
    try
    {
        switch (words[0].ToUpperInvariant())
        {
            case "":
                break;
            case "VARS":
                Console.WriteLine(Spell(controller.get_VariableNames("")));
                break;
            case "VAR":
                // VAR with no name throws IndexOutOfRangeException on words[1], which the catch
                // prints as an ERROR line.
                Console.WriteLine(Spell(controller.AddVariable(words[1], "").Value));
                break;
            default:
                string[] fields = words.Length > 1 ? words[1].Split(',') : new string[0];
                // Execute gets the command word as typed; only the switch upper-cases it.
                Console.WriteLine(Spell(controller.Execute(words[0], fields)));
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"ERROR {e.Message}");
    }
}

controller.Disconnect();

// regasm /u: 登録削除関数の呼び出し
Register<ComUnregisterFunctionAttribute>(type);
return;

// 指定属性の付いた静的メソッドを型を引数に呼ぶ
static void Register<T>(Type type) where T : Attribute
{
    // First throws InvalidOperationException if no static method has the attribute; the match gets
    // the Type as its one argument.
    type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        .First(m => m.GetCustomAttribute<T>() != null).Invoke(null, new object[] { type });
}

// 配列は要素を並べて表示
static string Spell(object value)
{
    // Nested arrays recurse, so {1, {2, 3}} prints "[1, [2, 3]]"; a 2x2 array flattens to four
    // items; null prints an empty line.
    return value is Array array ? "[" + string.Join(", ", array.Cast<object>().Select(Spell)) + "]" : value?.ToString();
}
