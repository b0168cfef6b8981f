<?xml version="1.0" encoding="utf-8"?>
<!--
  Turns an msinfo32 .nfo export (root MsInfo, nested Category elements with a name attribute,
  each holding Data rows whose child elements are the columns) into one HTML page: a heading per
  category, h1 for top-level ones and one level deeper per nesting (h6 at most), followed by a
  table of its Data rows, headed by the first row's child element names. XSLT 1.0.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:template match="/">
    <html>
      <head>
        <title>System Information</title>
        <style>
          body { font-family: Segoe UI, Arial, sans-serif; font-size: 14px; margin: 1em 2em; }
          table { border-collapse: collapse; margin-bottom: 1em; }
          th, td { border: 1px solid #ccc; padding: 3px 8px; text-align: left; vertical-align: top; }
          th { background: #eee; }
        </style>
      </head>
      <body>
        <xsl:apply-templates select="MsInfo/Category"/>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="Category">
    <xsl:variable name="depth" select="count(ancestor-or-self::Category)"/>
    <xsl:variable name="level">
      <xsl:choose>
        <xsl:when test="$depth &gt; 6">6</xsl:when>
        <xsl:otherwise><xsl:value-of select="$depth"/></xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <xsl:element name="h{$level}">
      <xsl:value-of select="@name"/>
    </xsl:element>
    <xsl:if test="Data">
      <table>
        <thead>
          <tr>
            <xsl:for-each select="Data[1]/*">
              <th><xsl:value-of select="name()"/></th>
            </xsl:for-each>
          </tr>
        </thead>
        <tbody>
          <xsl:for-each select="Data">
            <tr>
              <xsl:for-each select="*">
                <td><xsl:value-of select="."/></td>
              </xsl:for-each>
            </tr>
          </xsl:for-each>
        </tbody>
      </table>
    </xsl:if>
    <xsl:apply-templates select="Category"/>
  </xsl:template>
</xsl:stylesheet>
