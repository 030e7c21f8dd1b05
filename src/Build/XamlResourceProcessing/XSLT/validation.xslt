<?xml version="1.0" encoding="utf-8"?>
<!--
  Copies the file line for line and puts a marker comment just before each element at fault, on
  its line: _xTypeError_ for a DefaultStyleThemeKey whose Type= is not an {x:Type ...}, and a
  warning for BorderThickness, Margin or Padding set to its default value.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>
  <xsl:template match="*" priority="1">
    <xsl:if test="@*[contains(., 'DefaultStyleThemeKey') and contains(., 'Type=') and not(contains(., 'Type={x:Type'))]">
      <xsl:comment>_xTypeError_</xsl:comment>
    </xsl:if>
    <xsl:if test="@BorderThickness = '0' or @BorderThickness = '0,0,0,0'">
      <xsl:comment>_BorderThicknessWarning_</xsl:comment>
    </xsl:if>
    <xsl:if test="@Margin = '0' or @Margin = '0,0,0,0'">
      <xsl:comment>_MarginWarning_</xsl:comment>
    </xsl:if>
    <xsl:if test="@Padding = '0' or @Padding = '0,0,0,0'">
      <xsl:comment>_PaddingWarning_</xsl:comment>
    </xsl:if>
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
