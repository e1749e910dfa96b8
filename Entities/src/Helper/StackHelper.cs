using System;
using System.Collections.Generic;

namespace Entities.Helper
{
    public class StackHelper
    {
        //util function for list stacks, that pops the stack until the targetObject is available.
        //popTargetEntry defines if targetEntry is popped, or just [customEntry] is called.
        public static void PopStackUntilTarget<T>(Stack<T> stack, T targetObject, Action customPop = null, bool popTargetEntry = true)
        {
            if (stack.Count == 0)
                throw new InvalidOperationException("stack is empty");

            if (!stack.Contains(targetObject))
                throw new InvalidOperationException("stack does not contain targetObject");

            // A custom pop takes the place of stack.Pop for every removal, the target included.
            var customPopDelegate = customPop ?? new Action(() =>
            {
                stack.Pop();
            });

            var pointObject = stack.Peek();
            if (!pointObject.Equals(targetObject))
            {
                for (pointObject = stack.Peek(); !pointObject.Equals(targetObject); pointObject = stack.Peek())
                {
                    customPopDelegate.Invoke();
                }
                if (popTargetEntry)
                    customPopDelegate.Invoke();
            }
            else
            {
                if (popTargetEntry)
                    customPopDelegate.Invoke();
            }
        }
    }
}
