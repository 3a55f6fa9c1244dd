<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the server's reply to an item's get into the AML that adds the item on import. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"/>

  <xsl:template match="/">
    <AML>
      <xsl:apply-templates select="*[local-name()='Envelope']/*[local-name()='Body']/*[local-name()='Result']/Item"/>
    </AML>
  </xsl:template>

  <!-- The item and its relationships are added; an item inlined in relationship_id is merged with
       its relationships, one inlined in another property is found by its properties. -->
  <xsl:template match="Item">
    <Item>
      <xsl:copy-of select="@*"/>
      <xsl:attribute name="action">
        <xsl:choose>
          <xsl:when test="ancestor::relationship_id">merge</xsl:when>
          <xsl:when test="parent::Relationships or parent::*[local-name()='Result']">add</xsl:when>
          <xsl:otherwise>get</xsl:otherwise>
        </xsl:choose>
      </xsl:attribute>
      <xsl:apply-templates select="*[not(self::id or self::keyed_name or self::is_current or self::generation or self::locked_by_id)]"/>
    </Item>
  </xsl:template>

  <xsl:template match="*">
    <xsl:element name="{name()}">
      <xsl:copy-of select="@*"/>
      <xsl:apply-templates select="node()"/>
    </xsl:element>
  </xsl:template>
</xsl:stylesheet>
