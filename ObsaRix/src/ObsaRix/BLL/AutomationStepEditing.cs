using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using CalteTra.Model;

namespace ObsaRix.BLL
{
    /// <summary>
    /// 步骤列表的大括号结构：LoopStart 与各个 If…Start 打开一段，BlockEnd（“}”）关闭最近的一段。
    /// </summary>
    public static class AutomationBlockStructure
    {
        public static bool IsBlockStart(ActionStepsModel step) =>
            step?.as_type != null && step.as_type.EndsWith("Start", StringComparison.Ordinal);

        public static bool IsBlockEnd(ActionStepsModel step) => step?.as_type == "BlockEnd";

        /// <summary>
        /// Pairs every block start with its BlockEnd, both ways (start index to end index and end
        /// to start). An unclosed start or an unmatched end is left out of the map.
        /// </summary>
        public static Dictionary<int, int> MatchBlocks(IList<ActionStepsModel> steps)
        {
            var pairs = new Dictionary<int, int>();
            var open = new Stack<int>();
            for (int i = 0; i < steps.Count; i++)
            {
                if (IsBlockStart(steps[i])) open.Push(i);
                else if (IsBlockEnd(steps[i]) && open.Count > 0)
                {
                    int start = open.Pop();
                    pairs[start] = i;
                    pairs[i] = start;
                }
            }
            return pairs;
        }

        /// <summary>
        /// Checks that every block start is closed, every "}" has a start, and every LoopBreak sits
        /// inside a loop. The message names the first offending step by its 1-based number.
        /// </summary>
        public static bool Validate(List<ActionStepsModel> steps, out string message)
        {
            var open = new Stack<int>();
            for (int i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                if (IsBlockStart(step)) open.Push(i);
                else if (IsBlockEnd(step))
                {
                    if (open.Count == 0)
                    {
                        message = $"第 {i + 1} 步的结束括号 \"}}\" 没有对应的开始步骤。";
                        return false;
                    }
                    open.Pop();
                }
                else if (step.as_type == "LoopBreak" && !open.Any(index => steps[index].as_type == "LoopStart"))
                {
                    message = $"第 {i + 1} 步的“跳出循环”不在任何 for 循环内。";
                    return false;
                }
            }
            if (open.Count > 0)
            {
                int start = open.Peek();
                message = $"第 {start + 1} 步“{steps[start].DisplayName}”缺少结束括号 \"}}\"。";
                return false;
            }
            message = "";
            return true;
        }
    }

    /// <summary>
    /// 步骤的复制、粘贴与删除：剪贴板里是步骤的 JSON 数组（与任务脚本 s_script 同一格式）。
    /// </summary>
    public static class AutomationStepEditing
    {
        /// <summary>Indices of the selected steps in list order; steps no longer in the list are skipped.</summary>
        public static int[] GetSelectedIndices(IList<ActionStepsModel> steps, IEnumerable<ActionStepsModel> selected)
        {
            var set = new HashSet<ActionStepsModel>(selected);
            return Enumerable.Range(0, steps.Count).Where(i => set.Contains(steps[i])).ToArray();
        }

        public static string CopyToJson(IList<ActionStepsModel> steps, int[] indices)
        {
            return JsonConvert.SerializeObject(indices.Select(i => steps[i]).ToList());
        }

        /// <summary>
        /// Reads steps copied by CopyToJson. Text that is not such a list, or holds no step with a
        /// type, throws InvalidOperationException with a message for the user.
        /// </summary>
        public static List<ActionStepsModel> ReadFromJson(string text)
        {
            List<ActionStepsModel> steps;
            try
            {
                steps = string.IsNullOrWhiteSpace(text) ? null : JsonConvert.DeserializeObject<List<ActionStepsModel>>(text);
            }
            catch (JsonException)
            {
                steps = null;
            }
            steps = steps?.Where(step => step != null && !string.IsNullOrEmpty(step.as_type)).ToList();
            if (steps == null || steps.Count == 0)
                throw new InvalidOperationException("剪贴板中没有可粘贴的步骤。");
            return steps;
        }

        /// <summary>
        /// The selected indices plus the partner of every selected block start or "}", so a block
        /// is always removed whole. Sorted ascending.
        /// </summary>
        public static int[] GetRemovalIndices(IList<ActionStepsModel> steps, int[] selectedIndices)
        {
            var pairs = AutomationBlockStructure.MatchBlocks(steps);
            var removal = new SortedSet<int>(selectedIndices);
            foreach (int index in selectedIndices)
                if (pairs.TryGetValue(index, out int partner)) removal.Add(partner);
            return removal.ToArray();
        }
    }
}
