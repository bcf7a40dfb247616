/*
 * Forward-only scanner over an XML-like string. Each Read jumps to the next '<', takes the tag
 * name up to a space or '>', marks closing tags, and for opening tags captures the trimmed text up
 * to the next '<' as content. Read(endingTag) also returns false on reaching the named closing
 * tag, so callers can loop over the elements inside it.
 */
using System;

public class TinyXmlReader
{
    private string xmlString = string.Empty;
	public string tagName = string.Empty;
	public string content = string.Empty;
	private int idx;
    public bool isOpeningTag;
 
    public TinyXmlReader(string newXmlString)
    {
        xmlString = newXmlString;
    }
    
    /// <summary>
    /// Linear search for a character from position _i, returning -1 when it is absent.
    /// </summary>
    int IndexOf(char _c, int _i) 
    {
        for (int i = _i; i < xmlString.Length; i++) 
        {
            if (xmlString[i] == _c) 
            {
                return i;
            }
        }
        return -1;
    }
    
    public bool Read()
	{
		// Once idx becomes -1 it stays there, so every later Read returns false.
		if (idx > -1)
        {
            idx = xmlString.IndexOf("<",idx);
        }
        
		if (idx == -1) 
        {
            return false;
        }
			
		idx++; // step over '<'
		var endChar = IndexOf('>',idx);
		var endSpace = IndexOf(' ',idx);

		// The tag name ends at whichever comes first, a space or '>'; for "<item id=\"3\">" it is
		// "item".
		if (endSpace == -1 || endChar < endSpace) 
        {
			endSpace = endChar;
		}
			
		if (endChar == -1) 
        {
            return false;
        }

        // read tag
		tagName = xmlString.Substring(idx,endSpace-idx);

		// idx is left on '>', so the next search starts after this tag.
		idx = endChar; // next '<' will be at some later time
			
		// check if closing tag
		if (tagName.StartsWith("/"))
		{
            isOpeningTag = false;
            tagName = tagName.Remove(0,1);
		}
        else // opening tag
        {
            isOpeningTag = true;
        }
		
		// if opening tag then the next '<' will start the closing tag
		if (isOpeningTag) 
        {
            // read content
            var contentEndIdx = xmlString.IndexOf("<",idx);
		
            // An opening tag with no later '<' returns false even though tagName has already been
            // updated.
            if (contentEndIdx == -1) 
            {
                return false;
            }
			
            // Content runs from just after '>' to the next '<', so "<a> hi </a>" gives "hi".
            // Closing tags leave the previous content in place.
            content = xmlString.Substring(idx+1,contentEndIdx-idx-1);
            content = content.Trim();
		}

		return true;
	}
	
    // Move to the next endingTag
    public bool Read(string endingTag)
    {
        var result = Read();
        if (tagName == endingTag && isOpeningTag == false ) 
        {
            result = false;
        }
        return result;
	}
}
