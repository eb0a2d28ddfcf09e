/*
 * The console commands. tc_spawn, tc_remove, tc_grant, tc_revoke, tc_unlock, tc_lock and tc_list
 * are parsed with CommandArgs and sent through AdminRpc; a parse error is shown and nothing is
 * sent. tc_status and tc_dumpstore only show local text. Show prints on the game console and logs.
 * OnReply shows the server's answer; an approved spawn or remove is carried out here, where the
 * author stands.
 */
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using TraderContracts.Contracts;
using TraderContracts.Core;
using TraderContracts.Network;
using TraderContracts.Traders;

namespace TraderContracts.Commands
{
    internal static class AdminCommands
    {
        /// <summary>
        /// How far from the author an approved tc_remove looks for the nearest trader. OnReply
        /// passes this value to TraderPlacement.RemoveNearest.
        /// </summary>
        private const float RemoveRange = 10f;

        /// <summary>
        /// Seven server ops are registered through Send, which parses the arguments and then sends
        /// them. The two local commands, tc_status and tc_dumpstore, go straight to Add.
        /// </summary>
        public static void Register()
        {
            Send(AdminOp.Spawn, CommandArgs.Spawn);
            // tc_remove ignores any arguments and never gives a parse error, so typing it always
            // sends a request.
            Send(AdminOp.Remove, _ => new ParsedCommand { Op = AdminOp.Remove });
            // In C#, foreach gives each pass its own op variable. Each lambda therefore captures
            // its own op, and all four commands don't end up parsing as Lock.
            foreach (AdminOp op in new[] { AdminOp.Grant, AdminOp.Revoke, AdminOp.Unlock, AdminOp.Lock })
                Send(op, args => CommandArgs.GrantOrRevoke(op, args));
            Send(AdminOp.List, CommandArgs.List);
            Add("tc_status", "Shows Trader Contracts' settings, contracts and traders", _ => Show(Status()));
            Add("tc_dumpstore", "Shows the store window's layout, which ContractsColumnX/Y move against", _ => Show(ContractsPanel.Dump()));
        }

        public static void Show(string text)
        {
            // The null check lets Show run before the game console exists. The text still reaches
            // the log either way.
            global::Console.instance?.Print(text);
            Log.Info(text);
        }

        public static void OnReply(AdminPacket packet)
        {
            // Spawn and remove run on this machine only when the server approves, and then the
            // reply's lines are not shown. A refused spawn or remove, and every other op, shows
            // the server's lines instead.
            if (packet.Ok && packet.Op == AdminOp.Spawn)
                Show(TraderPlacement.SpawnAtCrosshair(packet.Argument));
            else if (packet.Ok && packet.Op == AdminOp.Remove)
                Show(TraderPlacement.RemoveNearest(RemoveRange));
            else
                packet.Lines.ForEach(Show);
        }

        private static void Send(AdminOp op, System.Func<string[], ParsedCommand> parse)
        {
            // The typed name and the help text both come from the same AdminOp. This keeps the
            // command, its usage and the op the server receives tied together.
            Add(AdminRpc.CommandName(op), CommandArgs.Usage(op), args =>
            {
                ParsedCommand command = parse(args);
                if (command.Error != null)
                    Show(command.Error);
                else
                    AdminRpc.SendRequest(command.Op, command.Target, command.Argument);
            });
        }

        private static void Add(string name, string help, System.Action<string[]> run)
        {
            CommandManager.Instance.AddConsoleCommand(new Command(name, help, run));
        }

        /// <summary>
        /// The result is one line for config and one for the catalog summary, then one indented
        /// line per contract, then the two trader lines, all joined with newlines.
        /// </summary>
        private static string Status()
        {
            ContractCatalog catalog = ContractStore.Catalog;
            return string.Join("\n", new[] { "Config: " + PluginConfig.Describe(), "Contracts: " + catalog.Summary() }
                .Concat(catalog.Contracts.Select(c => "  " + c))
                .Append("Traders: " + TraderPrefabs.Describe())
                .Append("Traders Extended: " + TradersExtendedCompat.Describe()));
        }

        /// <summary>
        /// Adapts a name, a help text and a delegate to Jotunn's ConsoleCommand. Name and Help are
        /// overridden as get-only values set once in the constructor.
        /// </summary>
        private sealed class Command : ConsoleCommand
        {
            private readonly System.Action<string[]> _run;

            public Command(string name, string help, System.Action<string[]> run)
            {
                Name = name;
                Help = help;
                _run = run;
            }

            public override string Name { get; }
            public override string Help { get; }
            public override void Run(string[] args) => _run(args);
        }
    }
}
