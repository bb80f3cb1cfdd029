/*
 * Builds a tree of parts from the scene hierarchy of their views, then flattens it back into a
 * list of every part below the root.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalveVio.Bottango.Articulation
{
    /// <summary>
    /// A part with the tree of parts below it, read from the parts' views.
    /// </summary>
    public class PartHolder
    {
        public Part part;
        public List<PartHolder> children = new List<PartHolder>();

        /// <summary>
        /// Recurses over direct child transforms only, so a view under a plain transform is not
        /// reached; the part's view must be set.
        /// </summary>
        public PartHolder(Part part)
        {
            this.part = part;
            foreach (Transform child in part.partView.transform)
            {
                PartView childView = child.GetComponent<PartView>();
                if (childView != null)
                {
                    children.Add(new PartHolder(childView.part));
                }
            }
        }

        /// <summary>
        /// Depth-first, each child before its own descendants: A over B (over C) and D gives B, C,
        /// D.
        /// </summary>
        public List<Part> GetAllChildParts()
        {
            List<Part> childParts = new List<Part>();
            foreach (PartHolder child in children)
            {
                childParts.Add(child.part);
                childParts.AddRange(child.GetAllChildParts());
            }
            return childParts;
        }
    }
}
